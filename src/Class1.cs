namespace PasswordKeeper.Core
{
    /// <summary>
    /// Empty type with no members; nothing in the shown code refers to it.
    /// </summary>
    public class Class1
    {
    }
}
