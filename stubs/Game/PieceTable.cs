// Stand-in for Valheim's PieceTable (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;
    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}
