/*
 * Writes text through StreamWriter while feeding the text between line breaks to
 * CheckSumUtils.HashData, so a checksum can be computed over the content as it is written. Every
 * Write and WriteLine overload converts its argument to a string and funnels into Write(String),
 * which splits the text at CR and LF and passes only the segments to the hasher. Hashing starts
 * disabled until a caller sets EnableHash. FileHeader, FileFooter and CheckSumLine build the
 * marker lines, and reading CheckSumLine or Hash finalizes the hash.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DorteVel.CheckSum
{
    internal class CheckSummedStreamWriter : StreamWriter
    {
        /// <summary>
        /// The two line-break characters that Write(String) splits on and writes without hashing.
        /// </summary>
        private static readonly char[] NewLines = new Char[]{'\r', '\n'};
        private bool _hashFinalized;

        private System.Security.Cryptography.HashAlgorithm _hasher;
        private int _bytesWritten;

        public CheckSummedStreamWriter( Stream stream, CheckSumUtils.HashType hashType )
          : base( stream )
        {

            EnableHash = false;
            BytesWritten = 0;
            Algorithm = hashType;
            // Unlike the reader, the writer creates its hasher up front from the chosen algorithm.
            _hasher = CheckSumUtils.GetHasher( hashType );
        }

        public CheckSummedStreamWriter( String fileName, Boolean append, CheckSumUtils.HashType hashType )
          : base( new FileStream( fileName, append ? FileMode.Append : FileMode.Create ) )
        {
            EnableHash = false;
            BytesWritten = 0;
            Algorithm = hashType;
            _hasher = CheckSumUtils.GetHasher( hashType );
        }

        public CheckSumUtils.HashType Algorithm { get; private set; }

        public bool EnableHash { get; set; }

        public byte[] Hash
        {
            get
            {
                if ( _hasher != null )
                {
                    // Finalizing with an empty block happens at most once; the flag is then passed
                    // to HashData on every later write, and the returned bytes stay the same.
                    if ( !_hashFinalized )
                    {
                        _hasher.TransformFinalBlock( new byte[ 0 ], 0, 0 );
                        _hashFinalized = true;
                    }

                    return _hasher.Hash;
                }
                else
                    return new byte[ 0 ];
            }
        }

        public string HashString
        {
            get { return HexEncoding.ToHexString( Hash ); }
        }

        public int BytesWritten
        {
            get { return _bytesWritten; }
            set { _bytesWritten = value; }
        }

        public String FileHeader
        {
            get
            {
                return String.Format( "{0}: {1}", CheckSumUtils.Marker, Algorithm );
            }
        }

        public String FileFooter
        {
            get
            {
                return String.Format( "{0}: End", CheckSumUtils.Marker );
            }
        }

        /// <summary>
        /// Reading this property finalizes the hash through HashString and Hash, so it belongs
        /// after the last hashed write.
        /// </summary>
        public String CheckSumLine
        {
            get
            {
                return String.Format( "{0}: {1}", CheckSumUtils.Marker, HashString );
            }
        }

        [DebuggerStepThrough]
        public override void Write( String value )
        {
            Int32 linestart = 0;

            // A null string throws here, and WriteLine(String) with null reaches this check
            // through Write.
            if ( value == null )
                throw new NullReferenceException();

            // An empty string skips the loop, so nothing is written or hashed; a string that
            // starts with a break hashes an empty segment first.
            while ( linestart < value.Length )
            {
                // Finds the next CR or LF from linestart; when there is none, the rest of the
                // string is one segment.
                Int32 idxnewline = value.IndexOfAny( NewLines, linestart );
                if ( idxnewline == -1 )
                    idxnewline = value.Length;

                String line = value.Substring( linestart, idxnewline - linestart );

                // For "ab\r\ncd" the loop writes and hashes "ab", writes '\r' and '\n' unhashed,
                // then writes and hashes "cd"; runs of break characters are copied as they are, so
                // the hashed segments are the same whether lines end in CRLF or LF.
                base.Write( line );

                CheckSumUtils.HashData( line, EnableHash, _hashFinalized, Algorithm, ref _hasher, ref _bytesWritten );

                linestart = idxnewline;
                while ( linestart < value.Length && ( value[ linestart ] == '\r' || value[ linestart ] == '\n' ) )
                {
                    base.Write( value[ linestart ] );
                    linestart++;
                }
            }
        }

        /// <summary>
        /// Each overload below converts its value with Convert.ToString, which formats numbers in
        /// the current culture, so the same text reaches both the file and the hasher.
        /// </summary>
        [DebuggerStepThrough]
        public override void Write( Boolean value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Char value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Char[] buffer )
        {
            // A null array becomes an empty string through the String constructor, so nothing is
            // written.
            Write( new String( buffer ) );
        }

        [DebuggerStepThrough]
        public override void Write( Decimal value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Double value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Single value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Int32 value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Int64 value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( UInt32 value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( UInt64 value )
        {
            Write( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void Write( Char[] buffer, Int32 index, Int32 count )
        {
            Write( new String( buffer, index, count ) );
        }

        [DebuggerStepThrough]
        public override void Write( Object value )
        {
            // A null value throws at ToString.
            Write( value.ToString() );
        }

        [DebuggerStepThrough]
        public override void Write( String format, Object arg0 )
        {
            Write( String.Format( format, arg0 ) );
        }

        [DebuggerStepThrough]
        public override void Write( String format, Object arg0, Object arg1 )
        {
            Write( String.Format( format, arg0, arg1 ) );
        }

        [DebuggerStepThrough]
        public override void Write( String format, Object arg0, Object arg1, Object arg2 )
        {
            Write( String.Format( format, arg0, arg1, arg2 ) );
        }

        [DebuggerStepThrough]
        public override void Write( String format, params Object[] arg )
        {
            Write( String.Format( format, arg ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( String value )
        {
            // The value goes through the hashing Write, but the NewLine terminator is written
            // straight to the base writer, so line endings never reach the hasher.
            Write( value );
            base.Write( NewLine );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Boolean value )
        {
            // Each WriteLine overload formats its value and reuses WriteLine(String), so every
            // terminator bypasses the hasher in the same way.
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Char value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Char[] buffer )
        {
            WriteLine( new String( buffer ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Decimal value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Double value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Single value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Int32 value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Int64 value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( UInt32 value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( UInt64 value )
        {
            WriteLine( Convert.ToString( value ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Char[] buffer, Int32 index, Int32 count )
        {
            WriteLine( new String( buffer, index, count ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( Object value )
        {
            WriteLine( value.ToString() );
        }

        [DebuggerStepThrough]
        public override void WriteLine( String format, Object arg0 )
        {
            WriteLine( String.Format( format, arg0 ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( String format, Object arg0, Object arg1 )
        {
            WriteLine( String.Format( format, arg0, arg1 ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( String format, Object arg0, Object arg1, Object arg2 )
        {
            WriteLine( String.Format( format, arg0, arg1, arg2 ) );
        }

        [DebuggerStepThrough]
        public override void WriteLine( String format, params Object[] arg )
        {
            WriteLine( String.Format( format, arg ) );
        }
    }
}
