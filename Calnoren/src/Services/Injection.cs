using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Services
{
    internal class Injection
    {
        internal static Module _module;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InjectionMethod(int typeDefRow)
        {
            // 0x02000000 selects the type-definition token table, so typeDefRow is a row index within
            // that table.
            var type = _module.ResolveType(0x02000000 + typeDefRow);
            foreach (var field in type.GetFields())
            {
                // Adding 0x06000000 to the field's token (table 0x04) gives the member-reference token
                // (table 0x0A) with the same row index, which must resolve to a method.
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
