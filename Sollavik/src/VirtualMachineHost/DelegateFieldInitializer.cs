namespace VirtualMachineHost
{

    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    internal class DelegateFieldInitializer
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void FieldResetter(int typeDefRow)
        {
            // Adding 0x02000000 turns a TypeDef row index into a full metadata token.
            var type = ManifestModule.ResolveType(0x02000000 + typeDefRow);
            foreach (var field in type.GetFields())
            {
                // Each field's own metadata token plus 0x06000000 gives the token of the method it
                // gets bound to.
                var resetter = (MethodInfo)ManifestModule.ResolveMethod(field.MetadataToken + 0x06000000);
                // These are static fields, so the target object is null.
                field.SetValue(null, Delegate.CreateDelegate(type, resetter));
            }
        }

        internal static Module ManifestModule;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static DelegateFieldInitializer()
        {
            ManifestModule = typeof(DelegateFieldInitializer).Assembly.ManifestModule;
        }

        internal delegate void ObjectHandler(object o);
    }
}
