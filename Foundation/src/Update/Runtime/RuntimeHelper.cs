/*
 * Holds only empty members, each marked NoInlining so every call stays a separate, non-inlined
 * method call.
 */
namespace Foundation.Update.Runtime
{
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using System.Security.Permissions;

    internal class RuntimeHelper
    {
        #region Fields

        static bool initialized;

        #endregion

        #region Constructors

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public RuntimeHelper()
        {
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        static RuntimeHelper()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calling Initialize runs the static constructor first if it has not run yet, and both
        /// bodies are empty.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void Initialize(){}

        #endregion
    }
}
