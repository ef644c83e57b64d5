// Stand-in for ReactiveUI.Fody's weaver: each [Reactive] auto-property of a ReactiveObject gets a setter that sets
// its backing field and raises ReactiveUI's change notifications, as this.RaiseAndSetIfChanged(ref field, value) does.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ModuleWeaver : BaseModuleWeaver
{
	public override IEnumerable<string> GetAssembliesForScanning()
	{
		yield return "ReactiveUI";
	}

	public override void Execute()
	{
		var raiseAndSetIfChanged = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
			.Single(m => m.Name == "RaiseAndSetIfChanged" && m.Parameters.Count == 4);

		foreach (var property in ModuleDefinition.GetTypes().SelectMany(t => t.Properties)
			.Where(p => p.CustomAttributes.Any(a => a.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
		{
			var field = property.DeclaringType.Fields.SingleOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
			if (field == null || property.SetMethod == null)
				continue; // not an auto-property: its setter already notifies

			var raise = new GenericInstanceMethod(ModuleDefinition.ImportReference(raiseAndSetIfChanged));
			raise.GenericArguments.Add(property.DeclaringType);
			raise.GenericArguments.Add(property.PropertyType);

			var body = property.SetMethod.Body;
			body.Instructions.Clear();
			var il = body.GetILProcessor();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Ldflda, field);
			il.Emit(OpCodes.Ldarg_1);
			il.Emit(OpCodes.Ldstr, property.Name);
			il.Emit(OpCodes.Call, raise);
			il.Emit(OpCodes.Pop);
			il.Emit(OpCodes.Ret);
			body.OptimizeMacros();
			WriteDebug($"[Reactive] {property.DeclaringType.Name}.{property.Name} notifies");
		}
	}
}
