// Stand-in for MonoMod/HookGen (MonoMod.Cil, MonoMod.RuntimeDetour.HookGen, MonoMod.Utils), handed on to
// Lib.Harmony: IL manipulators edit the target's Mono.Cecil body, read from its assembly file, and a Harmony
// transpiler then replaces the method with that body. The On.* hook chains live in HG.HookChain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
#if NET
using HarmonyLib;
#endif
using Mono.Cecil;
using Mono.Cecil.Cil;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using MethodBody = Mono.Cecil.Cil.MethodBody;
using Code = Mono.Cecil.Cil.Code;
using OperandType = Mono.Cecil.Cil.OperandType;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    /// <summary>A branch label; this stand-in's cursor creates none.</summary>
    public sealed class ILLabel { }

    public sealed class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public ILContext(MethodDefinition method) { Method = method; }
    }

    public sealed class ILCursor
    {
        readonly ILContext context;
        int index;
        public ILCursor(ILContext context) { this.context = context; }
        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before)
        {
            int at = context.Body.Instructions.IndexOf(instruction);
            if (at < 0) throw new ArgumentException("Instruction is not in " + context.Method.FullName);
            index = at + (moveType == MoveType.After ? 1 : 0); return this;
        }
        ILCursor Insert(Instruction instruction) { context.Body.Instructions.Insert(index++, instruction); return this; }
        public ILCursor Emit(CecilOpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(CecilOpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));
        public ILCursor Emit(CecilOpCode opcode, ParameterDefinition parameter) => Insert(Instruction.Create(opcode, parameter));
        /// <summary>Adds a call whose operand is the delegate itself; the transpiler turns it into a closure call.</summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            Instruction call = Instruction.Create(CecilOpCodes.Nop); call.OpCode = CecilOpCodes.Call; call.Operand = callback;
            return Insert(call);
        }
    }
}

namespace MonoMod.Utils
{
    public sealed class DynamicMethodDefinition : IDisposable
    {
        public MethodDefinition Definition { get; }
        public DynamicMethodDefinition(MethodBase method) { Definition = RuntimeDetour.HookGen.HookEndpointManager.Read(method); }
        public void Dispose() => Definition.Module.Dispose();
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        static readonly Dictionary<MethodBase, List<Delegate>> manipulators = new Dictionary<MethodBase, List<Delegate>>();
        static readonly Dictionary<MethodBase, MethodDefinition> bodies = new Dictionary<MethodBase, MethodDefinition>();
        static readonly Dictionary<short, System.Reflection.Emit.OpCode> opcodes = typeof(System.Reflection.Emit.OpCodes).GetFields()
            .Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        internal static MethodDefinition Read(MethodBase method)
        {
            ModuleDefinition module = ModuleDefinition.ReadModule(method.Module.Assembly.Location, new ReaderParameters { InMemory = true });
            return (MethodDefinition)module.LookupToken(method.MetadataToken);
        }

        static MethodBase Key(MethodBase method) => method.Module.ResolveMethod(method.MetadataToken);

        public static void Modify(MethodBase method, Delegate callback)
        {
            method = Key(method);
            var list = manipulators.TryGetValue(method, out var current) ? new List<Delegate>(current) : new List<Delegate>();
            list.Add(callback);
            Apply(method, list);
        }

        public static void Unmodify(MethodBase method, Delegate callback)
        {
            method = Key(method);
            if (!manipulators.TryGetValue(method, out var current)) return;
            var list = new List<Delegate>(current);
            int at = list.FindIndex(d => d.Equals(callback));
            if (at < 0) return;
            list.RemoveAt(at);
            Apply(method, list);
        }

        /// <summary>Runs every manipulator on a fresh Cecil body; only when all succeed is the method re-patched.</summary>
        static void Apply(MethodBase method, List<Delegate> list)
        {
            MethodDefinition definition = null;
            if (list.Count > 0)
            {
                definition = Read(method);
                var context = new Cil.ILContext(definition);
                try { foreach (Delegate d in list) Invoke(d, context); }
                catch { definition.Module.Dispose(); throw; }
            }
            Patch(method, definition);
            if (definition == null) manipulators.Remove(method); else manipulators[method] = list;
        }

        static void Invoke(Delegate d, Cil.ILContext context)
        {
            if (d is Cil.ILContext.Manipulator manipulator) manipulator(context);
            else if (d is Action<Cil.ILContext> action) action(context);
            else throw new ArgumentException("Not an IL manipulator: " + d.GetType());
        }

#if NET
        static readonly Harmony harmony = new Harmony("stand-in.hookgen");

        static void Patch(MethodBase method, MethodDefinition definition)
        {
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            bodies.Remove(method);
            if (definition == null) return;
            bodies[method] = definition;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            MethodDefinition definition = bodies[Key(original)];
            MethodBody body = definition.Body;
            if (body.HasExceptionHandlers) throw new NotSupportedException("Exception handlers are not supported by the stand-in: " + definition.FullName);
            Module module = original.Module;
            LocalBuilder[] locals = body.Variables.Select(v => generator.DeclareLocal(Resolve(v.VariableType, module))).ToArray();
            var labels = new Dictionary<Instruction, Label>();
            Label LabelOf(Instruction target) { if (!labels.TryGetValue(target, out Label l)) labels[target] = l = generator.DefineLabel(); return l; }
            var output = new List<CodeInstruction>();
            foreach (Instruction i in body.Instructions)
            {
                CecilOpCode op = i.OpCode; object operand = i.Operand;
                switch (op.Code)
                {
                    case Code.Ldloc_0: case Code.Ldloc_1: case Code.Ldloc_2: case Code.Ldloc_3: operand = body.Variables[op.Code - Code.Ldloc_0]; op = CecilOpCodes.Ldloc; break;
                    case Code.Stloc_0: case Code.Stloc_1: case Code.Stloc_2: case Code.Stloc_3: operand = body.Variables[op.Code - Code.Stloc_0]; op = CecilOpCodes.Stloc; break;
                    case Code.Ldloc_S: op = CecilOpCodes.Ldloc; break;
                    case Code.Stloc_S: op = CecilOpCodes.Stloc; break;
                    case Code.Ldloca_S: op = CecilOpCodes.Ldloca; break;
                    case Code.Ldarg_S: op = CecilOpCodes.Ldarg; break;
                    case Code.Ldarga_S: op = CecilOpCodes.Ldarga; break;
                    case Code.Starg_S: op = CecilOpCodes.Starg; break;
                }
                if (op.OperandType == OperandType.ShortInlineBrTarget) op = Long(op);
                CodeInstruction converted;
                switch (operand)
                {
                    case Delegate d: converted = (CodeInstruction)typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure)).MakeGenericMethod(d.GetType()).Invoke(null, new object[] { d }); break;
                    case VariableDefinition v: converted = new CodeInstruction(opcodes[op.Value], locals[v.Index]); break;
                    case ParameterDefinition p: converted = new CodeInstruction(opcodes[op.Value], (short)(p.Index + (definition.HasThis ? 1 : 0))); break;
                    case Instruction target: converted = new CodeInstruction(opcodes[op.Value], LabelOf(target)); break;
                    case Instruction[] targets: converted = new CodeInstruction(opcodes[op.Value], targets.Select(LabelOf).ToArray()); break;
                    case MethodReference m: converted = new CodeInstruction(opcodes[op.Value], module.ResolveMethod(m.MetadataToken.ToInt32())); break;
                    case FieldReference f: converted = new CodeInstruction(opcodes[op.Value], module.ResolveField(f.MetadataToken.ToInt32())); break;
                    case TypeReference t: converted = new CodeInstruction(opcodes[op.Value], Resolve(t, module)); break;
                    default: converted = new CodeInstruction(opcodes[op.Value], operand); break;
                }
                output.Add(converted);
            }
            for (int n = 0; n < output.Count; n++) if (labels.TryGetValue(body.Instructions[n], out Label label)) output[n].labels.Add(label);
            return output;
        }

        static Type Resolve(TypeReference type, Module module)
        {
            switch (type)
            {
                case ByReferenceType r: return Resolve(r.ElementType, module).MakeByRefType();
                case ArrayType a: return Resolve(a.ElementType, module).MakeArrayType();
                case GenericInstanceType g: return Resolve(g.ElementType, module).MakeGenericType(g.GenericArguments.Select(t => Resolve(t, module)).ToArray());
            }
            Assembly assembly = type.Scope is AssemblyNameReference reference ? Assembly.Load(reference.FullName) : module.Assembly;
            return assembly.GetType(type.FullName.Replace('/', '+'), true);
        }

        static CecilOpCode Long(CecilOpCode op) => (CecilOpCode)typeof(CecilOpCodes).GetField(op.Name.Substring(0, op.Name.Length - 2).Replace(".", "_"), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
#else
        static void Patch(MethodBase method, MethodDefinition definition) => throw new PlatformNotSupportedException("Hosts run the stand-in's net10.0 build, which patches through Harmony.");
#endif
    }
}

namespace HG
{
    /// <summary>Stand-in for HookGen's On.* events: each game method runs its hooks, the newest outermost, around its native body.</summary>
    public static class HookChain<THook> where THook : Delegate
    {
        static readonly List<THook> hooks = new List<THook>();
        public static void Add(THook hook) => hooks.Add(hook);
        public static void Remove(THook hook) { int at = hooks.LastIndexOf(hook); if (at >= 0) hooks.RemoveAt(at); }
        public static TOrig Wrap<TOrig>(TOrig native, Func<THook, TOrig, TOrig> around)
        {
            foreach (THook hook in hooks.ToArray()) native = around(hook, native);
            return native;
        }
    }
}
