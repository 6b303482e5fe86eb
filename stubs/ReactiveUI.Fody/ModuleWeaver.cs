// Stand-in for the ReactiveUI.Fody weaver (not served here): [Reactive] auto-property setters call RaiseAndSetIfChanged.
// Consumer wiring (csproj) + FodyWeavers.xml containing <Weavers><ReactiveUI /></Weavers>:
//   <PackageReference Include="Fody" Version="6.9.3" PrivateAssets="all" />
//   <ProjectReference Include="..\stubs\ReactiveUI.Fody.Helpers\ReactiveUI.Fody.Helpers.csproj" />
//   <ProjectReference Include="..\stubs\ReactiveUI.Fody\ReactiveUI.Fody.csproj" ReferenceOutputAssembly="false" />
//   <WeaverFiles Include="..\stubs\ReactiveUI.Fody\bin\$(Configuration)\netstandard2.0\ReactiveUI.Fody.dll" />
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public sealed class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning() => new[] { "ReactiveUI" };

    /// <summary>
    /// Only [Reactive] setters are rewritten in this stub. ReactiveUI.Fody also weaves
    /// [ObservableAsProperty] properties, so such properties are left as written here.
    /// </summary>
    public override void Execute()
    {
        if (!TryFindTypeDefinition("ReactiveUI.IReactiveObjectExtensions", out var ext)) return;
        var raise = ModuleDefinition.ImportReference(ext.Methods.First(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4));
        foreach (var type in ModuleDefinition.GetTypes().ToList())
        foreach (var prop in type.Properties)
        {
            var attr = prop.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute");
            if (attr == null || !IsReactive(type)) continue;
            var field = type.Fields.FirstOrDefault(f => f.Name == $"<{prop.Name}>k__BackingField");
            var set = prop.SetMethod;
            if (set == null || set.IsStatic || field == null) { WriteWarning($"[Reactive] ignored on {type.FullName}.{prop.Name}: not an instance auto-property with a setter"); continue; }
            TypeReference self = type;
            FieldReference fref = field;
            if (type.HasGenericParameters)
            {
                var g = new GenericInstanceType(type);
                foreach (var p in type.GenericParameters) g.GenericArguments.Add(p);
                self = g;
                fref = new FieldReference(field.Name, field.FieldType, g);
            }
            var call = new GenericInstanceMethod(raise);
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(field.FieldType);
            set.Body.Instructions.Clear();
            set.Body.Variables.Clear();
            set.Body.ExceptionHandlers.Clear();
            set.DebugInformation.SequencePoints.Clear();
            var il = set.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, fref);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, prop.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            prop.CustomAttributes.Remove(attr);
        }
    }

    static bool IsReactive(TypeReference? t)
    {
        while (t != null)
        {
            TypeDefinition? d;
            try { d = t.Resolve(); } catch (AssemblyResolutionException) { return false; }
            if (d == null) return false;
            if (d.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject")) return true;
            t = d.BaseType;
        }
        return false;
    }
}
