/*
 * Holds an optional width and height and works with them as a video resolution. Resolutions are
 * ordered by pixel area but are equal only when both dimensions match, so orientation matters for
 * equality and not for ordering. The static Scale fits one resolution inside a bound without
 * enlarging it, TryParse and ToString convert to and from text such as 1280x720, and the remaining
 * methods map a resolution to labels such as 720p.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class MediaResolution
    {
        public static readonly MediaResolution Resolution1080p = new MediaResolution { X = 1920, Y = 1080 };
        public static readonly MediaResolution Resolution720p = new MediaResolution { X = 1280, Y = 720 };
        public static readonly MediaResolution Resolution480p = new MediaResolution { X = 720, Y = 480 };
        public static readonly MediaResolution Resolution320p = new MediaResolution { X = 480, Y = 320 };
        public static readonly MediaResolution Resolution240p = new MediaResolution { X = 320, Y = 240 };

        public int? X { get; set; }
        public int? Y { get; set; }

        public bool HasValue
        {
            // Both dimensions must be set; a half-set value counts as empty for the ratio, the
            // comparisons, the static Scale and ToString.
            get { return X.HasValue && Y.HasValue; }
        }

        public double AspectRatio
        {
            // Width over height in floating point, e.g. 1920x1080 gives about 1.778; an empty
            // value gives 0.0.
            get { return HasValue ? (double)X.Value / Y.Value : 0.0; }
        }

        public void Scale(double factor)
        {
            // Each set side is multiplied and truncated toward zero, e.g. 1001 by 0.7 gives 700;
            // an unset side stays null.
            if (X != null)
            {
                X = (int)(X.Value*factor);
            }

            if (Y != null)
            {
                Y = (int)(Y.Value*factor);
            }
        }

        public void Invert()
        {
            var temp = X;
            X = Y;
            Y = temp;
        }

        /// <summary>
        /// Both operands must be non-null. An empty first is never greater, and a set first beats
        /// an empty second.
        /// </summary>
        public static bool operator >(MediaResolution first, MediaResolution second)
        {
            if (!first.HasValue)
            {
                return false;
            }

            if (!second.HasValue)
            {
                return true;
            }

            // Compares pixel areas, so 1280x720 and 720x1280 (921600 each) are neither greater nor
            // less than each other, yet not equal.
            var firstRes = first.X * first.Y;
            var secondRes = second.X * second.Y;
            return firstRes.GetValueOrDefault() > secondRes.GetValueOrDefault() && firstRes.HasValue && secondRes.HasValue;
        }

        public static bool operator <(MediaResolution first, MediaResolution second)
        {
            // An empty first is less only than a set second; two empty values are neither less nor
            // greater.
            if (!first.HasValue)
            {
                return second.HasValue;
            }

            if (!second.HasValue)
            {
                return false;
            }

            var firstRes = first.X * first.Y;
            var secondRes = second.X * second.Y;
            return firstRes.GetValueOrDefault() < secondRes.GetValueOrDefault() && firstRes.HasValue && secondRes.HasValue;
        }

        public static bool operator >=(MediaResolution first, MediaResolution second)
        {
            // Two empty values are equal here, since null compares equal to null, so they are >=
            // and <= each other.
            return first > second || first == second;
        }

        public static bool operator <=(MediaResolution first, MediaResolution second)
        {
            return first < second || first == second;
        }

        public static bool operator ==(MediaResolution first, MediaResolution second)
        {
            // Null operands are allowed here: two nulls are equal, and a null never equals an
            // instance.
            return Object.ReferenceEquals(first, null) ? Object.ReferenceEquals(second, null) : first.Equals(second);
        }

        public static bool operator !=(MediaResolution first, MediaResolution second)
        {
            return !(first == second);
        }

        public override bool Equals(object obj)
        {
            var second = obj as MediaResolution;
            if (Object.ReferenceEquals(second, null))
            {
                return false;
            }

            return X == second.X && Y == second.Y;
        }

        /// <summary>
        /// XOR is symmetric, so 1280x720 and 720x1280 collide; that is allowed because they are
        /// unequal.
        /// </summary>
        public override int GetHashCode()
        {
            // Built from the dimensions only, so two equal instances hash alike.
            return HasValue ? X.Value ^ Y.Value : 0;
        }

        public static MediaResolution Scale(MediaResolution original, MediaResolution bound, bool even)
        {
            // Either input empty yields a new empty resolution rather than null.
            if (!original.HasValue || !bound.HasValue)
            {
                return new MediaResolution();
            }

            var result = new MediaResolution { X = original.X, Y = original.Y };

            // When bound and original differ in orientation, the copy is swapped, fitted and
            // swapped back, e.g. 1080x1920 into 1280x720 is fitted as 1920x1080, gives 1280x720,
            // and returns 720x1280.
            var invert = (bound.X > bound.Y && result.X < result.Y) ||
                          ((bound.X < bound.Y && result.X > result.Y));
            if (invert)
            {
                result.Invert();
            }

            var originalRatio = result.AspectRatio;
            var boundRatio = bound.AspectRatio;
            int newX;
            int newY;

            // A source wider than the bound is limited by its width, otherwise by its height;
            // equal ratios take the height branch.
            if (originalRatio > boundRatio)
            {
                newX = Math.Min(result.X.Value, bound.X.Value); // Never upscale
                // The other side follows the limiting side's size, e.g. 1920x800 into 1280x720
                // gives 1280x533, then 1280x534 when even.
                newY = (result.Y.Value * newX) / result.X.Value;

                if (even)
                {
                    newY += newY % 2;
                }
            }
            else
            {
                newY = Math.Min(result.Y.Value, bound.Y.Value); // Never upscale
                // Integer division truncates, e.g. 1440x1080 into 1280x720: newY is 720 and newX
                // is 1440*720/1080 = 960.
                newX = (result.X.Value * newY) / result.Y.Value;

                if (even)
                {
                    newX += newX % 2;
                }
            }

            result = new MediaResolution { X = newX, Y = newY };
            if (invert)
            {
                result.Invert();
            }

            return result;
        }

        public static bool TryParse(string str, out MediaResolution resolution)
        {
            resolution = null;

            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            // Splits on lowercase x only, dropping empty pieces, so 1280xx720 parses but 1280X720
            // fails; exactly two pieces are required.
            var tuple = str.Split(new[] { 'x' }, StringSplitOptions.RemoveEmptyEntries);
            if (tuple.Length != 2)
            {
                return false;
            }

            int tupleX, tupleY;
            // NumberStyles.Integer allows surrounding white space and a leading sign, so negative
            // or zero values are accepted.
            if (!int.TryParse(tuple[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out tupleX))
            {
                return false;
            }

            if (!int.TryParse(tuple[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tupleY))
            {
                return false;
            }

            resolution = new MediaResolution { X = tupleX, Y = tupleY };
            return true;
        }

        public static MediaResolution FromWidthAndHeight(PropertyContainer item)
        {
            var resolution = new MediaResolution();

            var width = item.Get<int>("width");
            var height = item.Get<int>("height");
            // Only two positive values are kept; otherwise the result stays fully empty rather
            // than half-set.
            if (width > 0 && height > 0)
            {
                resolution.X = width;
                resolution.Y = height;
            }

            return resolution;
        }

        public override string ToString()
        {
            // Uses the same WxH form that TryParse reads, in invariant culture; an empty value
            // gives an empty string.
            return HasValue ? string.Format(CultureInfo.InvariantCulture, "{0}x{1}", X.Value, Y.Value) : string.Empty;
        }

        public string ToVideoResolution()
        {
            if (!HasValue)
            {
                return string.Empty;
            }

            // Width picks the bucket, and height only decides within the middle ranges, e.g.
            // 720x480 is 480, 720x576 is 576, 1024x768 is 720 and 1000x540 is 576.
            if (X <= 680)
            {
                return "sd";
            }
            else if (X <= 860)
            {
                return Y <= 480 ? "480" : "576";
            }
            else if (X <= 1100)
            {
                return Y > 580 ? "720" : "576";
            }
            else if (X <= 1280)
            {
                return "720";
            }

            return "1080";
        }

        public string ToBroadcastString()
        {
            var resolution = ToVideoResolution();
            if (string.IsNullOrEmpty(resolution))
            {
                return string.Empty;
            }

            if (resolution == "sd")
            {
                return "SD";
            }

            return string.Format("{0}p", resolution);
        }

        public string ToProgressiveHeightString()
        {
            // Y is used without a HasValue check; an unset height formats as empty, giving just p.
            return string.Format("{0}p", Y);
        }
    }
}
