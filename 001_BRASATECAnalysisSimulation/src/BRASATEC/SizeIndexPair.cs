namespace BRASATEC
{
    /// <summary>
    /// A size together with the index it belongs to, for ordering groups by size.
    /// </summary>
    public class SizeIndexPair<TSize, TIndex>
    {
        public SizeIndexPair(TSize size, TIndex index)
        {
            Size = size;
            Index = index;
        }

        public TSize Size { get; }

        public TIndex Index { get; }
    }
}
