using System;
using Foundation.Annotations;

namespace Foundation.Common
{
    /// <summary>
    /// Argument checks that hand the checked value back.
    /// </summary>
    public static class Guard
    {
        public static T NotNull<T>([ValidatedNotNull] T value, string parameterName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }
    }
}
