using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Services
{
    internal class Injection
    {
        internal static Module _module;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InjectionMethod(int typemdt)
        {
            // 0x02000000 selects the type-definition token table, so typemdt is a row index within
            // that table.
            var type = _module.ResolveType(0x02000000 + typemdt);
            foreach (var field in type.GetFields())
            {
                // The field's row index is reused as a method row, so each field must match a
                // method with the same index.
                var delegateMethod = (MethodInfo)_module.ResolveMethod(field.MetadataToken + 0x06000000);
                field.SetValue(null, Delegate.CreateDelegate(type, delegateMethod));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Injection()
        {
            _module = typeof(Injection).Assembly.ManifestModule;
        }

        internal delegate void Injectionfunc(object o);
    }
}
