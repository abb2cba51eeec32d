using System;

namespace Continua.Shared
{
    /// <summary>
    /// A pair of values, sent to the pages as Item1 and Item2.
    /// </summary>
    public class eg<T1, T2> : Tuple<T1, T2>
    {
        public eg(T1 item1, T2 item2)
            : base(item1, item2)
        {
        }
    }
}
