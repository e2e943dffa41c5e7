namespace Fitness;

/// <summary>
/// The five sportswear pieces. The values are indices into SportswearStyles' item hashes and
/// SportswearVisual's mesh, texture and material tables, so the order is fixed.
/// </summary>
internal enum SportswearPiece
{
    AerobicsTop,
    AerobicsLegs,
    TrackJacket,
    TrackPants,
    Sweatband
}
