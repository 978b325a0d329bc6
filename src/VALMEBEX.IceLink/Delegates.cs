namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A method with no arguments and no result.
    /// </summary>
    public delegate void Action0();

    /// <summary>
    /// A method with one argument and no result.
    /// </summary>
    public delegate void Action1<T>(T p);

    /// <summary>
    /// A method with two arguments and no result.
    /// </summary>
    public delegate void Action2<T1, T2>(T1 p1, T2 p2);

    /// <summary>
    /// A method with one argument and a result.
    /// </summary>
    public delegate R Function1<T, R>(T p);
}
