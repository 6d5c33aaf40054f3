/// <summary>
/// The values that a save-path template can name, read as Item1 to Item14.
/// </summary>
internal sealed class Bundle<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14>
{
    /// <summary>
    /// ResolvePath fills the items by position, so reordering these parameters changes which value
    /// each Item property gives a save-path template.
    /// </summary>
    public Bundle(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11, T12 item12, T13 item13, T14 item14)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
        Item5 = item5;
        Item6 = item6;
        Item7 = item7;
        Item8 = item8;
        Item9 = item9;
        Item10 = item10;
        Item11 = item11;
        Item12 = item12;
        Item13 = item13;
        Item14 = item14;
    }

    public T1 Item1 { get; }
    public T2 Item2 { get; }
    public T3 Item3 { get; }
    public T4 Item4 { get; }
    public T5 Item5 { get; }
    public T6 Item6 { get; }
    public T7 Item7 { get; }
    public T8 Item8 { get; }
    public T9 Item9 { get; }
    public T10 Item10 { get; }
    public T11 Item11 { get; }
    public T12 Item12 { get; }
    public T13 Item13 { get; }
    public T14 Item14 { get; }
}
