using System.Text;

namespace Connect2.Util
{
    /// <summary>
    /// tuple for expose value
    /// </summary>
    /// <typeparam name="T1">type of item 1</typeparam>
    /// <typeparam name="T2">type of item 2</typeparam>
    public class Tuple<T1, T2>
    {
        /// <summary>
        /// Immutable pair. It shadows System.Tuple wherever Connect2.Util is imported, and without
        /// Equals overrides, two instances compare by reference.
        /// </summary>
        private readonly T1 m_Item1;

        /// <summary>
        /// Item 1
        /// </summary>
        public T1 Item1
        {
            get { return m_Item1; }
        }

        private readonly T2 m_Item2;

        /// <summary>
        /// Item 2
        /// </summary>
        public T2 Item2
        {
            get { return m_Item2; }
        }

        #region constructors
        /// <summary>
        /// Construcute
        /// </summary>
        /// <param name="item1">item 1</param>
        /// <param name="item2">item 2</param>
        public Tuple(T1 item1, T2 item2)
        {
            this.m_Item1 = item1;
            this.m_Item2 = item2;
        }
        #endregion

        
        /// <summary>The tuple as a string.</summary>
        /// <returns>A string representation of the value of the current tuple.</returns>
        public override string ToString()
        {
            // Gives "(1, x)" for (1, "x"); a null item appends nothing, as in "(1, )".
            StringBuilder sb = new StringBuilder();
            sb.Append('(');
            sb.Append(this.m_Item1);
            sb.Append(", ");
            sb.Append(this.m_Item2);
            sb.Append(')');
            return sb.ToString();
        }
    }
}
