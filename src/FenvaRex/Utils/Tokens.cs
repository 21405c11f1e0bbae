/*
 * Splits a string on delimiter characters once, at construction, and walks the pieces with its own
 * enumerator. GetEnumerator, MoveNext and Current are enough for foreach by pattern without
 * IEnumerable.
 */
using System;
namespace FenvaRex.Utils
{
    class Tokens {
        private string[] elements;

        public Tokens(string source, char[] delimiters)
        {
            // Empty pieces are kept: "a,,b" split on ',' gives "a", "", "b".
            elements = source.Split(delimiters);
        }

        public TokenEnumerator GetEnumerator()
        {
            return new TokenEnumerator(this);
        }

        public class TokenEnumerator
        {
            /// <summary>
            /// Starts before the first element; reading Current before MoveNext throws
            /// IndexOutOfRangeException.
            /// </summary>
            int position = -1;
            Tokens t;

            public TokenEnumerator(Tokens t)
            {
                this.t = t;
            }

            public bool MoveNext()
            {
                // With 3 elements, calls move to 0, 1 and 2, then return false without moving, so
                // Current stays on the last element.
                if (position < t.elements.Length - 1)
                {
                    position++;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                position = -1;
            }

            public string Current
            {
                get
                {
                    return t.elements[position];
                }
            }
        }
    }
}
