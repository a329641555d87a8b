namespace PasswordKeeper.Core
{
    /// <summary>
    /// Empty type with no members; nothing refers to it.
    /// </summary>
    public class Class1
    {
    }
}
