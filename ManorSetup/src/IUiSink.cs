namespace Manor.Setup;

// Where a window takes what the setup says.
internal interface IUiSink
{
    void Step(int number, string text);
    void Detail(string text);
    void Line(string text);
    bool Ask(string question, bool yes);

#if NET
    /// <summary>
    /// Default bodies make Failed and Hiring optional for a sink.
    /// </summary>
    public void Failed()
    {
    }

    public void Hiring(IReadOnlyList<(string Id, string Name)> hires)
    {
    }
#endif
}
