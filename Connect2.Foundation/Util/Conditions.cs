using System;

namespace Connect2.Foundation.Util
{
    /// <summary>
    /// Argument checks that throw the usual argument exceptions.
    /// </summary>
    public static class Conditions
    {
        /// <summary>
        /// Returns the value so the check can sit inline in an assignment; a non-nullable value
        /// type always passes.
        /// </summary>
        public static T CheckNotNull<T>(T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return value;
        }

        public static void CheckArgument(bool condition)
        {
            if (!condition)
            {
                throw new ArgumentException("Invalid argument");
            }
        }

        public static string CheckString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("The string must not be empty", nameof(value));
            }

            return value;
        }

        /// <summary>
        /// Enum.IsDefined accepts only declared values, so a flags combination that is not itself
        /// declared throws here.
        /// </summary>
        public static T CheckEnum<T>(T value)
        {
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Undefined value of " + typeof(T).Name);
            }

            return value;
        }
    }
}
