/*
 * Pairs a label with its display text. The third constructor shows a count times a scale, e.g.
 * n=3, fac=0.5 gives 1.5.
 */
namespace USP
{
    public class DispItem
    {
        public string Item { get; }
        public string Value { get; }

        public DispItem(string i, string v)
        {
            Item = i;
            Value = v;
        }

        public DispItem(string i, int n)
        {
            Item = i;
            Value = n.ToString();
        }

        public DispItem(string i, int n, double fac)
        {
            Item = i;
            Value = ((fac * n)).ToString();
        }
    }
}
