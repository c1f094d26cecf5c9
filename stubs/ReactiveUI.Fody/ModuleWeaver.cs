// Stand-in for the ReactiveUI.Fody weaver, written from this app's callers.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace ReactiveUI.Fody
{
    /// <summary>
    /// Rewrites, in classes that implement ReactiveUI's IReactiveObject:
    /// [Reactive] auto-property setters into this.RaiseAndSetIfChanged(ref backingField, value, "Name"), and
    /// [ObservableAsProperty] getters into reading a new field "$Name" of type
    /// ObservableAsPropertyHelper&lt;T&gt; (default(T) while it is null), the field that ToPropertyEx fills.
    /// </summary>
    public class ModuleWeaver : BaseModuleWeaver
    {
        private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";
        private const string ObservableAsPropertyAttributeName = "ReactiveUI.Fody.Helpers.ObservableAsPropertyAttribute";
        private const string HelperFieldPrefix = "$";

        private MethodReference _raiseAndSetIfChanged;
        private TypeDefinition _helperType;
        private MethodReference _helperGetValue;

        public override IEnumerable<string> GetAssembliesForScanning()
        {
            yield return "ReactiveUI";
        }

        /// <summary>
        /// [ReactiveDependency] properties, which the ReactiveUI.Fody weaver also rewrites, are
        /// left untouched here.
        /// </summary>
        public override void Execute()
        {
            foreach (var type in ModuleDefinition.GetTypes().Where(t => t.HasProperties))
            {
                var reactive = type.Properties.Where(p => HasAttribute(p, ReactiveAttributeName)).ToList();
                var observable = type.Properties.Where(p => HasAttribute(p, ObservableAsPropertyAttributeName)).ToList();
                if (reactive.Count == 0 && observable.Count == 0)
                {
                    continue;
                }

                if (!ImplementsReactiveObject(type))
                {
                    WriteWarning($"{type.FullName} has [Reactive] or [ObservableAsProperty] properties but does not implement ReactiveUI.IReactiveObject; they are left as they are.");
                    continue;
                }

                foreach (var property in reactive)
                {
                    WeaveReactive(type, property);
                }

                foreach (var property in observable)
                {
                    WeaveObservableAsProperty(type, property);
                }
            }
        }

        private void WeaveReactive(TypeDefinition type, PropertyDefinition property)
        {
            var backingField = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
            if (property.SetMethod == null || backingField == null)
            {
                WriteError($"[Reactive] {type.FullName}.{property.Name} must be an auto-property with a setter.");
                return;
            }

            _raiseAndSetIfChanged ??= ModuleDefinition.ImportReference(
                FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods.Single(m =>
                    m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4));

            var self = SelfReference(type);
            var raise = new GenericInstanceMethod(_raiseAndSetIfChanged);
            raise.GenericArguments.Add(self);
            raise.GenericArguments.Add(property.PropertyType);

            // this.RaiseAndSetIfChanged(ref <Name>k__BackingField, value, "Name");
            var body = property.SetMethod.Body;
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            body.Instructions.Clear();
            var il = body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, FieldReference(backingField, self));
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, raise);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }

        private void WeaveObservableAsProperty(TypeDefinition type, PropertyDefinition property)
        {
            if (property.GetMethod == null)
            {
                WriteError($"[ObservableAsProperty] {type.FullName}.{property.Name} needs a getter.");
                return;
            }

            if (_helperType == null)
            {
                _helperType = FindTypeDefinition("ReactiveUI.ObservableAsPropertyHelper`1");
                _helperGetValue = ModuleDefinition.ImportReference(_helperType.Properties.Single(p => p.Name == "Value").GetMethod);
            }

            var helperType = ModuleDefinition.ImportReference(_helperType).MakeGenericInstanceType(property.PropertyType);
            var field = new FieldDefinition(HelperFieldPrefix + property.Name, FieldAttributes.Private, helperType);
            type.Fields.Add(field);
            var fieldReference = FieldReference(field, SelfReference(type));

            var getValue = new MethodReference(_helperGetValue.Name, _helperGetValue.ReturnType, helperType)
            {
                HasThis = true,
            };

            // return $Name == null ? default : $Name.Value;
            var body = property.GetMethod.Body;
            body.Variables.Clear();
            body.ExceptionHandlers.Clear();
            body.Instructions.Clear();
            var result = new VariableDefinition(property.PropertyType);
            body.Variables.Add(result);
            body.InitLocals = true;
            var il = body.GetILProcessor();
            var returnResult = il.Create(OpCodes.Ldloc, result);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, fieldReference);
            il.Emit(OpCodes.Brfalse, returnResult);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, fieldReference);
            il.Emit(OpCodes.Callvirt, getValue);
            il.Emit(OpCodes.Stloc, result);
            il.Append(returnResult);
            il.Emit(OpCodes.Ret);
        }

        private static bool HasAttribute(PropertyDefinition property, string fullName) =>
            property.CustomAttributes.Any(a => a.AttributeType.FullName == fullName);

        private static bool ImplementsReactiveObject(TypeDefinition type)
        {
            for (var current = type; current != null; current = current.BaseType?.Resolve())
            {
                if (current.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                {
                    return true;
                }
            }

            return false;
        }

        // The type as seen from its own members: Foo<T> for a generic Foo, else the type itself.
        private static TypeReference SelfReference(TypeDefinition type) =>
            type.HasGenericParameters
                ? type.MakeGenericInstanceType(type.GenericParameters.ToArray())
                : type;

        private static FieldReference FieldReference(FieldDefinition field, TypeReference self) =>
            self == field.DeclaringType ? field : new FieldReference(field.Name, field.FieldType, self);
    }
}
