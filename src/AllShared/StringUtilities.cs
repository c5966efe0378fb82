namespace AllShared;

public static class StringUtilities
{
    /// <summary>
    /// Returns vLength characters, each drawn at random from vCharacters.
    /// </summary>
    public static string GetRandomString(int vLength, string vCharacters)
    {
        return new string(Random.Shared.GetItems<char>(vCharacters, vLength));
    }
}
