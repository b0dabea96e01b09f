namespace NUnit
{
    /// <summary>
    /// A test that TestBench.Run calls; true when it passed.
    /// </summary>
    public delegate bool TestCase();

    /// <summary>
    /// A test that TestBench.Run calls with its arguments; true when it passed.
    /// </summary>
    public delegate bool TestCaseWithStrings(string[] arguments);
}
