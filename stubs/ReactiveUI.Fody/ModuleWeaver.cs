// Stand-in for ReactiveUI.Fody (not served here): turns each auto-property marked [Reactive] into one whose setter
// calls ReactiveUI's RaiseAndSetIfChanged, so that setting it raises PropertyChanging/PropertyChanged.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttribute = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override void Execute()
    {
        var raiseAndSet = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
            .Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4);
        var raiseAndSetRef = ModuleDefinition.ImportReference(raiseAndSet);

        foreach (var type in ModuleDefinition.GetTypes())
        {
            // Only [Reactive] is woven here; ReactiveUI.Fody also weaves [ObservableAsProperty]
            // properties, which this stub leaves untouched.
            foreach (var property in type.Properties.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttribute)))
            {
                var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
                if (field == null || property.SetMethod == null)
                {
                    throw new WeavingException($"[Reactive] needs an auto-property with a setter: {type.FullName}.{property.Name}");
                }

                TypeReference owner = type;
                FieldReference fieldRef = field;
                if (type.HasGenericParameters)
                {
                    var instance = type.MakeGenericInstanceType(type.GenericParameters.ToArray());
                    owner = instance;
                    fieldRef = new FieldReference(field.Name, field.FieldType, instance);
                }

                var call = new GenericInstanceMethod(raiseAndSetRef);
                call.GenericArguments.Add(owner);
                call.GenericArguments.Add(property.PropertyType);

                var body = property.SetMethod.Body;
                body.Instructions.Clear();
                body.ExceptionHandlers.Clear();
                var il = body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, fieldRef);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldstr, property.Name);
                il.Emit(OpCodes.Call, call);
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
            }
        }
    }

    public override bool ShouldCleanReference => false;
}
