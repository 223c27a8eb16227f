/* Part of the game stand-in (stubs/Game): a club of the host's database, as GameMemory writes it
   into the native module's memory for the add-on to read. */
namespace FM.Game;

/// <summary>A club of the host's database: its own UID and name, its home stadium, and the
/// competition (league) it plays in.</summary>
public sealed class Club
{
    /// <summary>The club's UID (positive).</summary>
    public int Uid { get; set; }

    public string Name { get; set; }

    /// <summary>The UID of the club's home stadium; 0 or less for a club without one.</summary>
    public int StadiumUid { get; set; }

    public string StadiumName { get; set; }

    /// <summary>The competition the club plays in: clubs with the same id are in the same
    /// league. 0 or less for a club outside any competition.</summary>
    public int Competition { get; set; }

    /// <summary>The competition's category (the game reads a club's league from categories 0,
    /// 1 and 14). Clubs of one competition share it.</summary>
    public byte Category { get; set; }

    /// <summary>The club's index in the club table; GameMemory.Write sets it to the club's
    /// position in the list it writes.</summary>
    public int LoadIndex { get; set; }

    public override string ToString() => $"{Name} ({Uid})";
}
