using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Foundation.Common.Data
{
    /// <summary>
    /// Makes objects for interfaces made only of properties (e.g. meta-events).
    /// </summary>
    public static class DataContract
    {
        /// <summary>
        /// Interface members can only be implemented by virtual methods. Final and NewSlot keep
        /// them from being overridden or sharing a slot, and SpecialName marks them as property
        /// accessors.
        /// </summary>
        private const MethodAttributes AccessorAttributes = MethodAttributes.Public | MethodAttributes.Virtual
            | MethodAttributes.Final | MethodAttributes.NewSlot | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

        /// <summary>
        /// One built type per interface, since the module rejects a second type with the same name.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Type> Types = new ConcurrentDictionary<Type, Type>();
        /// <summary>
        /// Created on first use only; a Run-only assembly lives in memory and is never saved.
        /// </summary>
        private static readonly Lazy<ModuleBuilder> Module = new Lazy<ModuleBuilder>(() => AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("Foundation.DataContracts"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Foundation.DataContracts"));

        /// <summary>
        /// A new object implementing <typeparamref name="T"/> (a public interface) and the
        /// interfaces it extends, each property backed by a field and starting at its default.
        /// </summary>
        public static T Create<T>() where T : class
        {
            // With no constructor defined, TypeBuilder supplies a public parameterless one, which
            // Activator calls.
            return (T)Activator.CreateInstance(Types.GetOrAdd(typeof(T), BuildType));
        }

        private static Type BuildType(Type contract)
        {
            // The exception leaves GetOrAdd, so nothing is cached for this type.
            if (!contract.IsInterface)
            {
                throw new ArgumentException($"{contract} is not an interface.", nameof(contract));
            }

            // Defining types on the shared ModuleBuilder is serialized so builds don't interleave.
            lock (Module)
            {
                var type = Module.Value.DefineType(
                    "DataContracts." + contract.FullName,
                    TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class,
                    typeof(object),
                    new[] { contract });

                // An interface's GetProperties omits properties of the interfaces it extends, so
                // those are walked as well.
                foreach (var property in new[] { contract }.Concat(contract.GetInterfaces()).SelectMany(i => i.GetProperties()))
                {
                    var field = type.DefineField("_" + property.Name, property.PropertyType, FieldAttributes.Private);
                    var built = type.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null);
                    if (property.GetMethod != null)
                    {
                        var getter = type.DefineMethod(property.GetMethod.Name, AccessorAttributes, property.PropertyType, Type.EmptyTypes);
                        var il = getter.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldfld, field);
                        il.Emit(OpCodes.Ret);
                        // Binds the accessor to the exact interface method, so members of extended
                        // interfaces are implemented too.
                        type.DefineMethodOverride(getter, property.GetMethod);
                        built.SetGetMethod(getter);
                    }

                    if (property.SetMethod != null)
                    {
                        var setter = type.DefineMethod(property.SetMethod.Name, AccessorAttributes, typeof(void), new[] { property.PropertyType });
                        var il = setter.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Stfld, field);
                        il.Emit(OpCodes.Ret);
                        type.DefineMethodOverride(setter, property.SetMethod);
                        built.SetSetMethod(setter);
                    }
                }

                // Fails if the interface has any member that is not a property, since it would be
                // left unimplemented.
                return type.CreateType();
            }
        }
    }
}
