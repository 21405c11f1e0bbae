/*
 * Extension methods for byte arrays, lists, strings, binary writers, dates, XML readers, bit
 * arrays and enums, used as shared helpers across the program. The binary helpers cover byte order
 * swaps, a 7-bits-per-byte integer encoding, pattern search, comparison and fixed-width record
 * writing. In the record writers, strings become zero-terminated ASCII fields and colours become
 * RGB triplets. The list helpers give any IList<T> the range, sort and search methods of List<T>,
 * mostly by copying into a temporary List<T>. No state is shared between methods apart from the
 * read-only empty array returned by Locate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace DorteVel {
    internal static class UtilExtensions {
        /// <summary>
        /// Shared zero-length result for Locate, so callers always get a non-null array even when
        /// nothing matches.
        /// </summary>
        private static readonly int[] Empty = new int[0];

        /// <summary>
        /// Make a deep clone of a serializable object or throw an exception if not serializable.
        /// </summary> 
        [System.Diagnostics.DebuggerStepThrough()]
        public static T Clone<T>(this T source) {
            // The check uses the static type T, not the runtime type of source, and it runs before
            // the null check, so a null of a non-serializable type still throws.
            if( !typeof(T).IsSerializable ) {
                throw new ArgumentException( "The type must be serializable.", "source" );
            }
            if( Object.ReferenceEquals( source, null ) ) {
                return default( T );
            }

            // A BinaryFormatter round trip through memory yields a new object graph, so nested
            // references are copied too rather than shared with source.
            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using( stream ) {
                formatter.Serialize( stream, source );
                // The stream must be rewound after writing, or Deserialize would start reading at
                // the end of the data.
                stream.Seek( 0, SeekOrigin.Begin );
                return (T)formatter.Deserialize( stream );
            }
        }

        /// <summary>
        /// Ensures correct endianness
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static ushort SwapEndianness(this ushort b) {
            // The high byte moves down and the low byte moves up, e.g. 0x1234 becomes 0x3412.
            return Convert.ToUInt16((0xFF & (b >> 8)) |
                                    (0xFF00 & (b << 8)));
        }
        /// <summary>
        /// Ensures correct endianness
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static uint SwapEndianness(this uint b) {
            // Each byte is shifted to its mirrored position and masked, e.g. 0x11223344 becomes
            // 0x44332211.
            return (0xFF & (b >> 24)
                    | 0xFF00 & (b >> 8)
                    | 0xFF0000 & (b << 8)
                    | 0xFF000000 & (b << 24));
        }

        /// <summary>
        /// Encodes the value seven bits per byte, most significant group first, with the high bit
        /// set on every byte but the last. For example, 0x1234 gives 0xA4 0x34: (0x1200 &gt;&gt; 7)
        /// | 0x80 = 0xA4, then 0x1234 &amp; 0x7F = 0x34.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static byte[] GetASNEncoded(this ushort b) {
            byte[] ret;
            // Values below 0x80 fit in seven bits and need only one byte, without the high bit.
            if( b < 0x80 ) {
                ret = new byte[] { Convert.ToByte( b ) };
            } else if( b < 0x4000 ) {
                ret = new byte[2];
                ret[0] = Convert.ToByte( ((b & 0x7F80) >> 7) | 0x80 );
                ret[1] = Convert.ToByte( b & 0x7F );
            } else {
                // At 0x4000 and above the top two bits form the first group, then bits 7 to 13,
                // then bits 0 to 6.
                ret = new byte[3];
                ret[0] = Convert.ToByte( ((b & 0xC000) >> 14) | 0x80 );
                ret[1] = Convert.ToByte( ((b & 0x3F80) >> 7) | 0x80 );
                ret[2] = Convert.ToByte( (b & 0x7F) );
            }

            return ret;
        }

        /// <summary>
        /// Returns every start index where candidate occurs in self, overlapping matches included.
        /// For example, {1,1,1} searched for {1,1} gives {0,1}.
        /// </summary>
        public static int[] Locate( this byte[] self, byte[] candidate ) {
            // Null or empty inputs, or a candidate longer than self, give the shared empty array
            // instead of throwing.
            if( IsEmptyLocate( self, candidate ) )
                return Empty;

            var list = new List<int>();

            for( int i = 0; i < self.Length; i++ ) {
                if( !IsMatch( self, i, candidate ) )
                    continue;

                list.Add( i );
            }

            return list.Count == 0 ? Empty : list.ToArray();
        }

        static bool IsMatch( byte[] array, int position, byte[] candidate ) {
            // Positions too close to the end to hold the whole candidate are rejected before any
            // byte is read, which keeps the indexing below in range.
            if( candidate.Length > (array.Length - position) )
                return false;

            for( int i = 0; i < candidate.Length; i++ )
                if( array[position + i] != candidate[i] )
                    return false;

            return true;
        }

        static bool IsEmptyLocate( byte[] array, byte[] candidate ) {
            return array == null
                   || candidate == null
                   || array.Length == 0
                   || candidate.Length == 0
                   || candidate.Length > array.Length;
        }

        /// <summary>
        /// Compares two byte arrays element by element, starting at index 0
        /// </summary>
        /// <param name="a">byte[] a</param>
        /// <param name="b">byte[] b</param>
        /// <returns>1 if a is greater than b, -1 if a is smaller than b, 0 if a and b is equal</returns>
        public static int CompareTo( this byte[] a, byte[] b ) {
            // Both arrays must be non-null, non-empty and of equal length, or an exception is
            // thrown before any comparison.
            if( a == null || a.Length == 0 )
                throw new ArgumentOutOfRangeException( "a", "Null or empty array passed to CompareTo." );
            if( b == null || b.Length == 0 )
                throw new ArgumentOutOfRangeException( "b", "Null or empty array passed to CompareTo." );
            if( a.Length != b.Length )
                throw new ArgumentOutOfRangeException( "a", "Array lengths must match." );

            // The result is the first non-zero byte comparison, or 0 if all bytes match, so
            // callers should test its sign. For example, {1,5} against {1,3} stops at index 1 with
            // a positive result.
            int r = 0;
            for( int i = 0; i < a.Length; i++ ) {
                r = a[i].CompareTo( b[i] );
                if( r != 0 )
                    break;
            }

            return r;
        }

        /// <summary>
        /// Verify if two byte arrays start with the same data <paramref name="offset"/> bytes into data.
        /// </summary> 
        [System.Diagnostics.DebuggerStepThrough()]
        public static bool VerifyHeader( this byte[] data, byte[] reference, int offset ) {
            if( data == null )
                throw new ArgumentNullException( "data", "Null value passed to VerifyHeader." );
            if( reference == null )
                throw new ArgumentNullException( "reference", "Null value passed to VerifyHeader." );
            // The data must hold at least reference.Length bytes from offset onward, so the
            // lookups below stay in range.
            if( (data.Length - offset) < reference.Length )
                throw new ArgumentOutOfRangeException( "data", "Not enough data to compare." );

            // True when no reference byte differs from the data byte at the same position shifted
            // by offset. For example, data {9,1,2} with reference {1,2} and offset 1 matches.
            return !reference.Where( ( t, i ) => data[i + offset] != t ).Any();
        }

        /// <summary>
        /// Convert an int array with values in the range 0-3 to an array of bytes, 2 bits per int.
        /// </summary> 
        public static byte[] GetBytes2BitsPer( this int[] ints ) {
            // The result is always 10 bytes, so it has room for 40 two-bit values.
            var bytes = new byte[10];
            for( int i = 0; i < ints.Length; i++ ) {
                // Value i goes into byte i/4 at bit position 2*(i%4), with the first value in the
                // lowest bits. For example, {1,2,3} packs to 0b00111001 = 0x39 in byte 0.
                bytes[i >> 2] |= (byte)((ints[i] & 3) << ((i % 4) << 1));
            }

            return bytes;
        }

        /// <summary>
        /// Add a value to a <see cref="KeyValuePair{TKey,TValue}"/> list.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static void Add<TKey, TValue>( this IList<Collections.Generic.SettableKeyValuePair<TKey, TValue>> list, TKey key, TValue val ) {
            // Wraps key and val in a new pair and appends it, so duplicate keys are kept as
            // separate entries.
            list.Add( new Collections.Generic.SettableKeyValuePair<TKey, TValue>( key, val ) );
        }

        /// <summary>
        /// Add a value for each key to a <see cref="KeyValuePair{TKey,TValue}"/> list.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static void AddRange<TKey, TValue>( this IList<Collections.Generic.SettableKeyValuePair<TKey, TValue>> list, IEnumerable<TKey> keys, TValue val ) {
            // Every key gets the same value; an empty keys sequence adds nothing.
            foreach( TKey key in keys ) {
                list.Add( new Collections.Generic.SettableKeyValuePair<TKey, TValue>( key, val ) );
            }
        }

        /// <summary>
        /// Get a list of the keys in a collection of <see cref="KeyValuePair{TKey,TValue}"/>'s
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static IList<TKey> Keys<TKey, TValue>( this IEnumerable<Collections.Generic.SettableKeyValuePair<TKey, TValue>> items ) {
            IList<TKey> keys = new List<TKey>();
            // Keys are listed in the order of items, and duplicates are repeated.
            keys.AddRange( items.Select( pair => pair.Key ) );
            return keys;
        }

        /// <summary>
        /// Get a list of the values in a collection of <see cref="KeyValuePair{TKey,TValue}"/>'s
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static IList<TValue> Values<TKey, TValue>( this IEnumerable<Collections.Generic.SettableKeyValuePair<TKey, TValue>> items ) {
            IList<TValue> values = new List<TValue>();
            values.AddRange( items.Select( pair => pair.Value ) );
            return values;
        }

        /// <summary>
        /// Add items to an <see cref="IList{T}"/> when .Net 2.0 methods equivalent to <see cref="List{T}"/> methods don't exist.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static void AddRange<TKey>( this IList<TKey> list, IEnumerable<TKey> items ) {
            // A real List<T> uses its own AddRange, and other lists get one Add call per item.
            if( list is List<TKey> ) {
                ((List<TKey>)list).AddRange( items );
            } else {
                foreach( TKey item in items ) {
                    list.Add( item );
                }
            }
        }
        [System.Diagnostics.DebuggerStepThrough()]
        public static void InsertRange<T> (this IList<T> list, int index, IEnumerable<T> collection) {
            if( collection == null ) {
                throw new ArgumentNullException( "collection", "Null collection passed to InsertRange" );
            }
            // An index equal to Count is allowed and means appending at the end.
            if( (index < 0) || (index > list.Count) ) {
                throw new ArgumentOutOfRangeException( "index", "Index must be >=0 and <= Count" );
            }
            if( index == list.Count ) {
                list.AddRange( collection );
                return;
            }

            // Each item goes one slot after the previous one, so the inserted block keeps the
            // order of collection.
            int i = 0;
            foreach( T t in collection ) {
                list.Insert( index + i, t );
                i++;
            }
        }
        [System.Diagnostics.DebuggerStepThrough()]
        public static void RemoveRange<TKey>( this IList<TKey> list, int index, int count ) {
            if( index < 0 ) {
                throw new ArgumentOutOfRangeException( "index", "index must be >= 0" );
            }
            if( count < 0 ) {
                throw new ArgumentOutOfRangeException( "count", "count must be >= 0" );
            }
            // The range index..index+count-1 must lie inside the list before anything is removed.
            if( (index + count) > list.Count ) {
                throw new ArgumentException( "Invalid range", "index" );
            }
            // Removing at the same index each time works because each removal shifts the following
            // items down into that slot.
            for( int i = 0; i < count; i++ )
                list.RemoveAt( index );
        }

        /// <summary>
        /// Returns a copy of the range; changes to the result do not affect the source list, and
        /// bounds are checked by List&lt;T&gt;.GetRange.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static IList<TKey> GetRange<TKey>( this IList<TKey> list, int index, int count ) {
            return list.ToList().GetRange( index, count );
        }

        /// <summary>
        /// Sorts a copy, then clears the list and refills it in sorted order, so the list must
        /// support Clear and Add.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static void Sort<TKey>( this IList<TKey> list, Comparison<TKey> comparison ) {
            List<TKey> templist = list.ToList();
            templist.Sort( comparison );
            list.Clear();
            list.AddRange( templist );
        }

        /// <summary>
        /// Copies the sequence into a new List&lt;T&gt; on each call; it returns default(TKey) when
        /// nothing matches.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static TKey Find<TKey>( this IEnumerable<TKey> list, Predicate<TKey> match ) {
            return list.ToList().Find( match );
        }

        /// <summary>
        /// Returns -1 when no element matches.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static int FindIndex<TKey>( this IEnumerable<TKey> list, Predicate<TKey> match ) {
            return list.ToList().FindIndex( match );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static int FindIndex<TKey>( this IEnumerable<TKey> list, int startIndex, Predicate<TKey> match ) {
            // Searches from startIndex to the end of the sequence; List<T> checks that startIndex
            // is in range.
            return list.ToList().FindIndex( startIndex, match );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static int FindIndex<TKey>( this IEnumerable<TKey> list, int startIndex, int count, Predicate<TKey> match ) {
            // Searches only count elements starting at startIndex.
            return list.ToList().FindIndex( startIndex, count, match );
        }

        /// <summary>
        /// Null and empty strings are dropped, so the output can be shorter than the input. The
        /// results are produced lazily as they are enumerated.
        /// </summary>
        public static IEnumerable<string> Capitalize( this IEnumerable<string> source ) {
            foreach( string s in source ) {
                if( string.IsNullOrEmpty( s ) )
                    continue;
                yield return s.ToUpperInvariant();
            }
        }

        //Removes the non alpha-numerics 
        public static IEnumerable<string> ReduceToAlphaNumerics( this IEnumerable<string> source ) {
            foreach( string s in source ) {
                if( string.IsNullOrEmpty( s ) )
                    continue;
                // Every character outside ASCII letters and digits is deleted. A string made only
                // of such characters still yields an empty string, because only null or empty
                // input is skipped.
                var r = new Regex( "[^a-zA-Z0-9]" );
                yield return r.Replace( s, "" );
            }
        }

        /// <summary>
        /// Determines whether the passed string appears to contain an html tag.
        /// </summary>
        /// <param name="s">The string to test.</param>
        /// <returns>True if the string conatins the string "html" in a case-insensitive comparison.</returns>
        [System.Diagnostics.DebuggerStepThrough()]
        public static bool ContainsHTML( this string s ) {
            if( s == null )
                throw new ArgumentNullException( "s", "Null string passed to ContainsHTML." );

            // Any occurrence of the four letters matches, in any case, e.g. "<HTML>" or "xhtml",
            // without checking for actual tag syntax.
            return s.Contains( "html", StringComparison.InvariantCultureIgnoreCase );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static bool Contains( this string source, string value, StringComparison comparisonType ) {
            // IndexOf returns 0 for an empty value, so an empty value always counts as contained.
            return source.IndexOf( value, comparisonType ) >= 0;
        }

        /// <summary>
        /// Replace the duplicate strings in a list of strings with one copy of the string.
        /// </summary>
        /// <param name="inputList">The list to clean up.</param>
        /// <returns>The clean up list.</returns>
        public static IList<string> RemoveDuplicates( this IList<string> inputList ) {
            //Use a dictionary to reduce our time spent processing the duplicates.
            IDictionary<string, byte> uniqueStore = new Dictionary<string, byte>();
            // The dictionary serves only as a set of seen strings, and its byte values are unused.
            IList<string> finalList = new List<string>();
            if( inputList == null ) {
                throw new ArgumentNullException( "inputList", "Null list passed to RemoveDuplicateStrings." );
            }

            // The first occurrence of each string keeps its place, and later copies are dropped.
            // Matching is case-sensitive; a null element makes ContainsKey throw.
            foreach( string currValue in inputList ) {
                if( !uniqueStore.ContainsKey( currValue ) ) {
                    uniqueStore.Add( currValue, 0 );
                    finalList.Add( currValue );
                }
            }
            return finalList;
        }

        /// <summary>
        /// Convert a string to an ASCII encoded byte array.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static byte[] GetASCIIString( this string data ) {
            if( data == null )
                throw new NullReferenceException( "Null string passed to GetASCIIString." );

            // Characters outside ASCII are replaced by the ASCII encoding's fallback character, so
            // the output has one byte per character.
            return Encoding.Convert( Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes( data ) );
        }

        /// <summary>
        /// Produces a field of at most maxLength bytes. Longer strings are cut off and their last
        /// byte is set to zero, and shorter ones are zero-padded when padToMax is set.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static byte[] GetASCIIString( this string data, int maxLength, bool padToMax ) {
            if( data == null )
                throw new NullReferenceException( "Null string passed to GetASCIIString." );

            // At or over the limit only maxLength-1 characters survive, followed by a zero byte.
            // For example, "HELLO" with maxLength 4 gives "HEL" plus 0x00.
            if( data.Length >= maxLength ) {
                byte[] temp = Encoding.Convert( Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes( data.Substring( 0, maxLength ) ) );
                temp[maxLength - 1] = 0x00;
                return temp;
            }

            // Without padding, a shorter string is returned at its own length, with no terminating
            // zero.
            if( !padToMax ) {
                return data.GetASCIIString();
            }

            // With padding, "HI" and maxLength 4 give 'H','I',0,0. The new array already starts
            // zeroed, so the loop below only makes that explicit.
            byte[] padded = new byte[maxLength];
            Array.Copy( data.GetASCIIString(), padded, data.Length );
            for( int i = data.Length; i < maxLength; i++ )
                padded[i] = 0x00;

            return padded;
        }

        public static string EncodeToBase64( this string value ) {
            if( value == null )
                return null;

            // Uses ASCII, so characters outside ASCII do not survive the round trip with
            // DecodeFromBase64.
            byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes( value );

            return Convert.ToBase64String( stringBytes );
        }

        public static string DecodeFromBase64( this string value ) {
            if( value == null )
                return null;

            // Input that is not valid Base64 makes Convert.FromBase64String throw a
            // FormatException.
            byte[] stringBytes = Convert.FromBase64String( value );

            return System.Text.Encoding.ASCII.GetString( stringBytes );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static void Write( this BinaryWriter bw, byte[] data ) {
            if( bw == null )
                throw new NullReferenceException( "Null BinaryWriter passed to Write." );

            // Writes the whole array; BinaryWriter.Write(byte[]) does the same with no length
            // prefix.
            bw.Write( data, 0, data.Length );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static void Write( this BinaryWriter bw, byte[] data, int index, int count, byte padding ) {
            if( bw == null )
                throw new NullReferenceException( "Null BinaryWriter passed to Write." );

            // Writes data from index to the end, then enough padding bytes to make count bytes in
            // total. For example, data of length 5, index 1 and count 10 write 4 data bytes and 6
            // padding bytes.
            bw.Write( data, index, data.Length - index );
            // If the data part already reaches or passes count, the repeat is zero or negative and
            // no padding is written.
            bw.Write( padding, count - data.Length + index );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static void Write( this BinaryWriter bw, byte data, int repeat ) {
            if( bw == null )
                throw new NullReferenceException( "Null BinaryWriter passed to Write." );

            // A repeat of zero or less writes nothing.
            for( int i = 0; i < repeat; i++ ) {
                bw.Write( data );
            }
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static void Write( this BinaryWriter bw, Color[] data, int maxLength, bool padToMax ) {
            if( bw == null )
                throw new NullReferenceException( "Null BinaryWriter passed to Write." );
            if( data == null )
                throw new NullReferenceException( "Null Color[] passed to Write." );

            int i = 0;

            // Each colour takes three bytes, red, green and blue, with alpha dropped. At most
            // maxLength colours are written.
            for( ; i < data.Length && i < maxLength; i++ ) {
                bw.Write( data[i].R );
                bw.Write( data[i].G );
                bw.Write( data[i].B );
            }

            // Padding fills the missing colours with three zero bytes each, so the block is
            // exactly maxLength*3 bytes.
            if( padToMax ) {
                for( ; i < maxLength; i++ )
                    bw.Write( (byte)0x00, 3 );
            }
        }

        /// <summary>
        /// Writes arraySize fixed-width string fields of maxLength bytes, each zero-terminated or
        /// truncated as described at GetASCIIString. Extra entries in data beyond arraySize are
        /// ignored.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        public static void Write( this BinaryWriter bw, string[] data, int arraySize, int maxLength, bool padToMax ) {
            if( bw == null )
                throw new NullReferenceException( "Null BinaryWriter passed to Write." );
            if( data == null )
                throw new NullReferenceException( "Null String[] passed to Write." );

            int i = 0;
            for( ; i < arraySize && i < data.Length; i++ ) {
                if( data[i] == null )
                    throw new NullReferenceException( string.Format( "data[{0}] is null in Write.", i ) );

                // Padding is always on for each string, so every entry written takes exactly
                // maxLength bytes.
                bw.Write( data[i].GetASCIIString( maxLength, true ) );
            }

            // Missing entries become zero-filled fields, so with padding the block is
            // arraySize*maxLength bytes.
            if( padToMax ) {
                for( ; i < arraySize; i++ )
                    bw.Write( (byte)0x00, maxLength );
            }
        }

        public static string GetDateTimeString( this DateTime t ) {
            // The year comes first and uses a 24-hour clock.
            return t.ToString( "yyyy-MM-dd HH:mm:ss" );
        }

        public static string GetDateString( this DateTime t ) {
            return t.ToString( "yyyy-MM-dd" );
        }

        public static string GetTimeString( this DateTime t ) {
            return t.ToString( "HH:mm:ss" );
        }

        public static string UtcDateTimeString( this DateTime dt ) {
            // Formats month/day/year with two-digit time fields and only adds the " UTC" label
            // without converting, so the caller must pass a UTC value. For example, 5 March 2021
            // 14:07:09 gives "03/05/2021 14:07:09 UTC".
            return string.Format( "{0:00}/{1:00}/{2} {3:00}:{4:00}:{5:00} UTC",
                                  dt.Month, dt.Day, dt.Year, dt.Hour, dt.Minute, dt.Second );
        }

        public static string HttpDateString( this DateTime dt ) {
            //Thu, 21 Jan 2010 07:28:39 GMT
            dt = dt.ToUniversalTime();
            // The three-letter month comes from the CultureSettings.Culture month name. The day
            // name comes from the DayOfWeek enum member name.
            string month = CultureSettings.Culture.DateTimeFormat.GetMonthName( dt.Month );
            // Day, hour, minute and second are padded to two digits by hand. For example, hour 7
            // becomes "07".
            return string.Format( "{0}, {1} {2} {3} {4}:{5}:{6} GMT", dt.DayOfWeek.ToString().Substring( 0, 3 ), dt.Day < 10 ? "0" + dt.Day : dt.Day.ToString(), month.Substring( 0, 3 ), dt.Year,
                                dt.TimeOfDay.Hours < 10 ? "0" + dt.TimeOfDay.Hours : dt.TimeOfDay.Hours.ToString(), dt.TimeOfDay.Minutes < 10 ? "0" + dt.TimeOfDay.Minutes : dt.TimeOfDay.Minutes.ToString(), dt.TimeOfDay.Seconds < 10 ? "0" + dt.TimeOfDay.Seconds : dt.TimeOfDay.Seconds.ToString() );
        }

        [System.Diagnostics.DebuggerStepThrough()]
        public static void ReadToEndElement( this XmlReader reader, string name ) {
            // Keeps reading until the reader is on a node called name that is either an end
            // element or an empty element; any node with a different name continues the loop.
            while( !reader.IsEmptyElement && reader.NodeType != XmlNodeType.EndElement || (reader.Name != name) ) {
                reader.Read();
            }
        }

        /// <summary>
        /// Calls the handler only when at least one subscriber is attached, so raising an event
        /// with none is a no-op.
        /// </summary>
        public static void Raise( this EventHandler handler, object sender, EventArgs args ) {
            if( handler != null ) {
                handler( sender, args );
            }
        }

        /// <summary>
        /// Convert a <see cref="BitArray"/> to a byte array of length BitArray.Length/8
        /// </summary>
        /// <param name="bits">The <see cref="BitArray"/> to convert</param>
        /// <param name="e">The desired byte ordering (ie. big endian or little endian)</param>
        /// <returns>The byte array equivalent of the <see cref="BitArray"/></returns>
        [System.Diagnostics.DebuggerStepThrough()]
        public static byte[] GetBytes( this BitArray bits, Endianness e ) {
            // Only whole bytes are supported; a count that is not a multiple of 8 throws before
            // any output is built.
            if( bits.Count % 8 != 0 )
                throw new NotSupportedException( "Unable to get bytes from non byte-aligned BitArray." );

            var bytes = new byte[bits.Count / 8];

            //byte 0 will have the first (bits.Count/bytes.Count) bits of the BitArray (the last for big endian)
            if( e == Endianness.Little ) {
                // Bits 8n to 8n+7 form byte n, with the lowest bit index in the least significant
                // position. For example, 16 bits with only bit 0 set give {0x01, 0x00}.
                for( int byteNumber = 0; byteNumber < bytes.Length; byteNumber++ ) {
                    for( int bitNumber = 0; bitNumber < 8; bitNumber++ ) {
                        bytes[byteNumber] = Convert.ToByte( bytes[byteNumber] | Convert.ToInt32( bits.Get( (byteNumber * 8) + bitNumber ) ) << bitNumber );
                    }
                }
            } else {
                //Big endian
                for( int byteNumber = bytes.Length - 1; byteNumber >= 0; byteNumber-- ) {
                    // Bit order inside each byte stays the same, and only the byte order is
                    // reversed, so the same 16 bits give {0x00, 0x01}.
                    for( int bitNumber = 0; bitNumber < 8; bitNumber++ ) {
                        // Byte n comes last instead of first, so the bytes are in reverse order.
                        bytes[bytes.Length - 1 - byteNumber] = Convert.ToByte( bytes[bytes.Length - 1 - byteNumber] | Convert.ToInt32( bits.Get( (byteNumber * 8) + bitNumber ) ) << bitNumber );
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Converts Enum type to string by description.
        /// You should mark enum value with DescriptionAttribute.
        /// </summary>
        /// <returns>Description or value name</returns>
        public static string GetEnumDescription( this Enum value ) {
            // Looks up the enum field whose name matches the value's name, so the attribute is
            // read from that member.
            FieldInfo fi = value.GetType().GetField( value.ToString() );

            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes( typeof( DescriptionAttribute ), false );

            // The first DescriptionAttribute wins; without one the member name is returned.
            if( attributes != null && attributes.Length > 0 )
                return attributes[0].Description;

            return value.ToString();
        }
    }
}
