/*
 * Reads a text file that carries a checksum marker. The constructor skips lines until one contains
 * CheckSumUtils.Marker, takes the hash algorithm name from that line and then turns hashing on.
 * Every later ReadLine hands its line to CheckSumUtils.HashData with the running hasher, and Hash
 * or HashString finalizes the hasher once and returns the result.
 */
using System;
using System.IO;

namespace DorteVel.CheckSum
{
    internal class CheckSummedStreamReader : StreamReader
    {
        private bool _hashFinalized;
        private System.Security.Cryptography.HashAlgorithm _hasher;
        private int _bytesRead;

        public CheckSummedStreamReader( String fileName ) :
            base( new FileStream( fileName, FileMode.Open, FileAccess.Read ) )
        {
            BytesRead = 0;
            EnableHash = false;

            string header = IO.ReadNextLine(this);

            while ( ( header != null ) && !header.Contains( CheckSumUtils.Marker ) )
            {
                header = IO.ReadNextLine(this);
            }

            if ( null != header )
            {
                // The name starts two characters past the first colon, skipping the colon and the
                // space after it, and runs up to the next space; with no space after the name the
                // length goes negative, and the catch below closes the file and rethrows that
                // exception too.
                var idx = header.IndexOf( ':' ) + 2;
                var eolIdx = header.IndexOf( ' ', idx );

                // Enum.Parse throws ArgumentException for a name that is not a HashType member;
                // the file is closed before the exception leaves the constructor.
                try
                {
                    Algorithm = (CheckSumUtils.HashType)Enum.Parse( typeof( CheckSumUtils.HashType ), header.Substring( idx, eolIdx - idx ) );
                }
                catch
                {
                    Close();
                    throw;
                }
            }
            else
            {
                Close();
                throw new FormatException("No validation marker found.");
            }

            // Start watching for file end and computing the checksum at the "End:" line
            EnableHash = true;
        }

        public override String ReadLine()
        {
            string line = base.ReadLine();

            // The hasher and byte count are passed by reference so HashData can set them;
            // EnableHash and the finalized flag go with each line.
            CheckSumUtils.HashData( line, EnableHash, _hashFinalized, Algorithm, ref _hasher, ref _bytesRead );

            return line;
        }

        public int BytesRead
        {
            get { return _bytesRead; }
            set { _bytesRead = value; }
        }

        public CheckSumUtils.HashType Algorithm { get; private set; }

        public bool EnableHash { get; set; }

        public byte[] Hash
        {
            get
            {
                if ( _hasher != null )
                {
                    if ( !_hashFinalized )
                    {
                        // An empty final block closes the hash, and the flag keeps this to one
                        // call, so later reads return the same bytes; before anything has been
                        // hashed an empty array comes back instead.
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
    }
}
