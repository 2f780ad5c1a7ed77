using System;
using System.Text;

namespace Connect2.Util
{
    public class Tuple<T1, T2>
    {
        private readonly T1 m_Item1;
        private readonly T2 m_Item2;
        public T1 Item1
        {
            get { return m_Item1; }
        }
        public T2 Item2
        {
            get { return m_Item2; }
        }

        /// <summary>
        /// Initializes a new instance of the Tuple class.
        /// </summary>
        /// <param name="item1">First value of the tuple</param>
        /// <param name="item2">Second value of the tuple</param>
        public Tuple(T1 item1, T2 item2)
        {
            m_Item1 = item1;
            m_Item2 = item2;
        }

        /// <summary>
        /// Provides an indication about the content of the tuple.
        /// </summary>
        /// <returns>A string providing the content of the tuple</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("(");
            builder.Append(m_Item1);
            builder.Append(", ");
            builder.Append(m_Item2);
            builder.Append(")");
            return builder.ToString();
        }
    }
}
