/*
 * Replaces a file's contents by writing them to a uniquely named temporary file beside it,
 * flushing that to disk, then swapping it into place. The byte and BOM-less UTF-8 text overloads
 * both route into the writer-callback overload.
 */
using System;
using System.IO;
using System.Text;

namespace BetterTweaks.Persistence;

public static class AtomicFile
{
    public static void Write(string path,byte[] bytes) => Write(path,writer=>writer.Write(bytes));

    public static void Write(string path,Action<BinaryWriter> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                using(var writer=new BinaryWriter(stream)) { write(writer); writer.Flush(); stream.Flush(true); }
            }
            // File.Replace needs an existing target and keeps the old copy as path.previous.
            if(File.Exists(path)) File.Replace(temporary,path,path+".previous");
            else File.Move(temporary,path);
        }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void WriteText(string path,string text) => Write(path,new UTF8Encoding(false).GetBytes(text));
}
