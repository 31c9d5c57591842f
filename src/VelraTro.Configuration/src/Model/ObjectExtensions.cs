/*
 * HasVal checks presence: strings need non-whitespace content, and other objects only need to be
 * non-null.
 */
namespace VelraTro.Model
{
    public static class ObjectExtensions
    {
        public static bool HasVal(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static bool HasVal(this object value)
        {
            return value != null;
        }
    }
}
