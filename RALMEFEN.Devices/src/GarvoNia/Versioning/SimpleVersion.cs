using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarvoNia.Versioning
{
    /// <summary>
    /// A version of major, minor and patch number and an optional build number, written
    /// "1.2.3" or "1.2.3.4". A value type, so that serializers write and read it as that text.
    /// </summary>
    public readonly struct SimpleVersion : IComparable<SimpleVersion>
    {
        private readonly int _major, _minor, _patch;
        private readonly int? _build;

        public SimpleVersion(int major, int minor, int patch)
        {
            (_major, _minor, _patch, _build) = (major, minor, patch, null);
        }

        public SimpleVersion(int major, int minor, int patch, int build)
        {
            (_major, _minor, _patch, _build) = (major, minor, patch, build);
        }

        /// <summary>
        /// Takes the numbers of the text in order; missing minor and patch numbers count as 0,
        /// e.g. "v1.02" gives 1.2.0.
        /// </summary>
        public SimpleVersion(string version)
        {
            var n = Regex.Matches(version, @"\d+").Select(m => int.Parse(m.Value)).Take(4).ToArray();
            if (n.Length == 0)
                throw new FormatException($"'{version}' is not a version.");
            (_major, _minor, _patch, _build) = (n[0], n.ElementAtOrDefault(1), n.ElementAtOrDefault(2), n.Length == 4 ? n[3] : null);
        }

        public int CompareTo(SimpleVersion other)
        {
            var result = _major.CompareTo(other._major);
            if (result == 0) result = _minor.CompareTo(other._minor);
            if (result == 0) result = _patch.CompareTo(other._patch);
            return result != 0 ? result : (_build ?? 0).CompareTo(other._build ?? 0);
        }

        public static bool operator <(SimpleVersion left, SimpleVersion right) => left.CompareTo(right) < 0;

        public static bool operator >(SimpleVersion left, SimpleVersion right) => left.CompareTo(right) > 0;

        public override string ToString() => _build.HasValue ? $"{_major}.{_minor}.{_patch}.{_build}" : $"{_major}.{_minor}.{_patch}";
    }
}
