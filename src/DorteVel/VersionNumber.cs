/*
 * Parses, formats and orders version numbers of up to three numeric parts plus a trailing suffix,
 * held as Major, Minor, Rev and BetaRev. A missing Minor or Rev is stored as -1; ToString then
 * leaves that part out, and CompareTo sorts it below any real value. ZeroPad is inferred from a
 * leading zero when parsing and only changes output, so it plays no part in ordering or equality.
 * Equality and the relational operators all go through CompareTo. CompareTo refuses to compare two
 * instances whose BetaLower settings differ.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DorteVel
{
	#region class VersionNumber
	[Serializable]
	internal class VersionNumber : IEqualityComparer<VersionNumber>, IComparable<VersionNumber> {
		[System.Diagnostics.DebuggerStepThrough()]
		public VersionNumber(int maj, int min, string betaRev, bool zeroPad, bool betaLower = false) {
			this.Major = maj;
			this.Minor = min;
			// -1 marks a missing revision, so this constructor yields a two-part version such as
			// "v1.2b", and CompareTo places it below revision 0.
			this.Rev = -1;
			this.BetaRev = betaRev;
			this.ZeroPad = zeroPad;
			this.BetaLower = betaLower;
		}

		[System.Diagnostics.DebuggerStepThrough()]
		public VersionNumber(int maj, int min, int r, bool zeroPad, bool betaLower = false) {
			this.Major = maj;
			this.Minor = min;
			this.Rev = r;
			this.BetaRev = "";
			this.ZeroPad = zeroPad;
			this.BetaLower = betaLower;
		}

		[System.Diagnostics.DebuggerStepThrough()]
		public VersionNumber(int maj, int min, int r, string betaRev, bool zeroPad, bool betaLower = false) {
			this.Major = maj;
			this.Minor = min;
			this.Rev = r;
			this.BetaRev = betaRev;
			this.ZeroPad = zeroPad;
			this.BetaLower = betaLower;
		}

		[System.Diagnostics.DebuggerStepThrough()]
		public VersionNumber(VersionNumber v) {
			this.Major = v.Major;
			this.Minor = v.Minor;
			this.Rev = v.Rev;
			this.BetaRev = v.BetaRev;
			this.ZeroPad = v.ZeroPad;
			this.BetaLower = v.BetaLower;
		}
		
		[System.Diagnostics.DebuggerStepThrough()]
		public VersionNumber(String version, bool betaLower = false) {
			Match m;

			// The pattern is not anchored, so leading text such as a "v" prefix is skipped. The
			// patterns are tried from most to least specific. For "1.02.3b" this gives Major=1,
			// Minor=2, Rev=3 and BetaRev="b".
			m = Regex.Match(version, @"(\d+)\.(\d+)\.(\d+)(\w*)");
			this.BetaLower = betaLower;
			if (m.Success) {
				this.Major = Convert.ToInt32(m.Groups[1].Value);
				this.Minor = Convert.ToInt32(m.Groups[2].Value);
				this.Rev = Convert.ToInt32(m.Groups[3].Value);
				this.BetaRev = m.Groups[4].Value;
				// Padding is inferred from a leading zero on a single-digit part: "1.02.3" and
				// "1.10.05" set it, while "1.10.15" does not.
				this.ZeroPad = ((this.Minor < 10 && m.Groups[2].Length > 1) || (this.Rev < 10 && m.Groups[3].Length > 1));
			} else {
				m = Regex.Match(version, @"(\d+)\.(\d+)(\w*)");
				if (m.Success) {
					this.Major = Convert.ToInt32(m.Groups[1].Value);
					this.Minor = Convert.ToInt32(m.Groups[2].Value);
					this.BetaRev = m.Groups[3].Value;
					this.Rev = -1;
					this.ZeroPad = (this.Minor < 10 && m.Groups[2].Length > 1);
				} else {
					// This is reached only when no digit follows a dot. For example, "1.beta"
					// gives Major=1, BetaRev="beta" and Minor=-1. ZeroPad stays false here and in
					// the next branch.
					m = Regex.Match(version, @"(\d+)\.(\w+)");
					if (m.Success) {
						this.Major = Convert.ToInt32(m.Groups[1].Value);
						this.BetaRev = m.Groups[2].Value;
						this.Minor = -1;
						this.Rev = -1;
					} else {
						// A lone digit run is accepted as a major version, and input with no digit
						// at all throws.
						m = Regex.Match(version, @"(\d+)");
						if (m.Success) {
							this.Major = Convert.ToInt32(m.Groups[1].Value);
							this.BetaRev = string.Empty;
							this.Minor = -1;
							this.Rev = -1;
						} else {
							throw new FormatException(string.Format("Invalid version: {0}", version));
						}
					}

				}
			}
		}

		public int Major { get; set; }
		public int Minor { get; set; }
		public int Rev { get; set; }
		public String BetaRev { get; set; }
		public bool ZeroPad { get; set; }
		public bool BetaLower { get; set; }

		[System.Diagnostics.DebuggerStepThrough()]
		public override string ToString() {
			StringBuilder sb = new StringBuilder();

			// Example: Major=1, Minor=2, Rev=-1, BetaRev="rc" with ZeroPad set gives "v1.02rc".
			// With Minor also -1 and no suffix, the result is just "v1".
			if (Rev == -1) {
				if (Minor == -1) {
					sb.AppendFormat(string.IsNullOrEmpty(BetaRev) ? "v{0:D}" : "v{0:D}.{1}", Major, BetaRev);
				} else {
					if (ZeroPad) {
						sb.AppendFormat("v{0:D}.{1:D2}{2}", this.Major, this.Minor, this.BetaRev);
					} else {
						sb.AppendFormat("v{0:D}.{1:D}{2}", this.Major, this.Minor, this.BetaRev);
					}
				}
			} else {
				if (ZeroPad) {
					sb.AppendFormat("v{0:D}.{1:D2}.{2:D2}{3}", this.Major, this.Minor, this.Rev, this.BetaRev);
				} else {
					sb.AppendFormat("v{0:D}.{1:D}.{2:D}{3}", this.Major, this.Minor, this.Rev, this.BetaRev);
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// OBJECT's Equals function
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public override bool Equals(Object obj) {
			// The exact type test means an instance of a derived type never equals a VersionNumber
			// here.
			if (obj == null || obj.GetType() != typeof(VersionNumber)) {
				return false;
			}

			return Equals(this, (VersionNumber)obj);
		}

		/// <summary>
		/// Equality comparison of two VersionNumber objects
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public bool Equals(VersionNumber x, VersionNumber y) {
			// This delegates to CompareTo, so versions differing only in ZeroPad or in the case of
			// the suffix are equal. A differing BetaLower makes this throw rather than return
			// false, and the == and != operators inherit that.
			return (x.CompareTo(y) == 0);
		}

		/// <summary>
		/// Basic function that the Equals() function uses when comparing two VersionNumber objects
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public int CompareTo(VersionNumber other) {
			// Fields are compared in the order Major, Minor, Rev, then BetaRev, and the first one
			// that differs decides the result.
			if (this.BetaLower != other.BetaLower) {
				throw new FormatException("Mismatched beta preference.");
			}
			if (this.Major != other.Major) {
				return Major.CompareTo(other.Major);
			} else {
				if (this.Minor != other.Minor) {
					return Minor.CompareTo(other.Minor);
				} else {
					if (this.Rev == other.Rev) {
						// With BetaLower set, an empty suffix sorts after any non-empty one; the
						// swapped arguments on the next line do this. So 1.2.3 is greater than
						// 1.2.3b, while two empty suffixes compare equal. Without BetaLower, the
						// plain case-insensitive ordinal order puts 1.2.3 first.
						if (BetaLower) {
							if (string.IsNullOrEmpty(other.BetaRev) || string.IsNullOrEmpty(this.BetaRev)) {
								return String.Compare(other.BetaRev, this.BetaRev, StringComparison.OrdinalIgnoreCase);
							} else {
								return String.Compare(this.BetaRev, other.BetaRev, StringComparison.OrdinalIgnoreCase);
							}
						} else {
							return String.Compare(this.BetaRev, other.BetaRev, StringComparison.OrdinalIgnoreCase);
						}
					} else {
						return Rev.CompareTo(other.Rev);
					}
				}
			}
		}

		/// <summary>
		/// Equivalency operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator ==(VersionNumber x, VersionNumber y) {
			// Nulls are handled here because x.Equals cannot be called on a null x.
			if (ReferenceEquals(x, null) && ReferenceEquals(y, null)) return true;
			if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;

			return x.Equals(y);
		}

		/// <summary>
		/// Inequality operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator !=(VersionNumber x, VersionNumber y) {
			if (ReferenceEquals(x, null) && ReferenceEquals(y, null)) return false;
			if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return true;

			return !x.Equals(y);
		}

		/// <summary>
		/// Less than operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator <(VersionNumber x, VersionNumber y) {
			return x.CompareTo(y) < 0;
		}

		/// <summary>
		/// Greater than operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator >(VersionNumber x, VersionNumber y) {
			return x.CompareTo(y) > 0;
		}

		/// <summary>
		/// Less than or equal operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator <=(VersionNumber x, VersionNumber y) {
			return x.CompareTo(y) <= 0;
		}

		/// <summary>
		/// Greater than or equal operator.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public static bool operator >=(VersionNumber x, VersionNumber y) {
			return x.CompareTo(y) >= 0;
		}

		[System.Diagnostics.DebuggerStepThrough()]
		public override int GetHashCode() {
			// Built from what CompareTo compares, so versions that compare equal hash alike.
			return Major ^ (Minor << 8) ^ (Rev << 16) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(BetaRev ?? "");
		}

		/// <summary>
		/// Return the hash code for this object. 
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public int GetHashCode(VersionNumber v) {
			// This ignores the instance it is called on and hashes v alone, just as Equals(x, y)
			// ignores its own instance.
			return v.GetHashCode();
		}
	}
	#endregion // VersionNumber
}
