// Stand-in for Unity's ImageConversion (assembly UnityEngine.ImageConversionModule): reads a PNG's size from its IHDR chunk into the texture.
namespace UnityEngine
{
  public static class ImageConversion
  {
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
      byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
      if (tex == null || data == null || data.Length < 24) return false;
      for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
      if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
      int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
      return width > 0 && height > 0 && tex.Reinitialize(width, height);
    }
  }
}
