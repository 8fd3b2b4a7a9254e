using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using Mono.Cecil.Cil;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
namespace ADAPPrototype { internal static class CombatHooks {
    /// <summary>
    /// Each entry keeps the exact manipulator delegate given to Modify, because Unmodify needs that
    /// same instance to detach it.
    /// </summary>
    static readonly List<Registration> installed=new List<Registration>();
    sealed class Registration { public System.Reflection.MethodBase Method; public ILContext.Manipulator Manipulator; }
    public static void Install() {
        // Removing first stops a repeated Install from stacking a second copy of every hook.
        Remove(); int failed=0;
        foreach(var spec in CombatSourcePlan.All) {
            Registration reg=null; try {
                // spec.Method is in Cecil form, "Ret Ns.Outer/Inner::Name(Args)". The text between
                // the first space and "::" becomes the reflection type name, so "System.Void
                // RoR2.A/B::M()" yields "RoR2.A+B".
                string[] p=spec.Method.Split(new[] {"::"},StringSplitOptions.None); string type=p[0].Substring(p[0].IndexOf(' ')+1).Replace('/','+');
                var t=typeof(CharacterBody).Assembly.GetType(type,true);
                var methods=t.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.DeclaredOnly).Where(m=>CombatSourceResolver.Matches(spec,FullName(m),m.Name)).ToArray();
                // No match or several matches both count as failure, so the hook is never placed
                // on a guess.
                if(methods.Length!=1) throw new InvalidOperationException("Expected unique reflected native method: "+spec.Method);
                // Single throws unless FireSaw exists exactly once. The loosely matched local
                // function must still be called from it.
                if(spec.Rule==SourceRule.Sawmerang) { var owner=t.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.DeclaredOnly).Single(m=>m.Name=="FireSaw"); using(var caller=new DynamicMethodDefinition(owner)) CombatSourceResolver.ValidateSawCaller(caller.Definition,FullName(methods[0])); }
                reg=new Registration { Method=methods[0], Manipulator=il=>Apply(il,spec) };
                // A registration is recorded only after Modify returns, so Remove only detaches
                // hooks that were attached.
                HookEndpointManager.Modify(reg.Method,reg.Manipulator); installed.Add(reg); Plugin.Log.LogInfo("[ADAP Hook OK] "+spec.Key+" reads="+spec.ReplacementCount+" "+reg.Method);
            } catch(Exception exception) { failed++; Plugin.Log.LogError("[ADAP Hook FAILED; source left native] "+spec.Key+" "+exception); }
        }
        Plugin.Log.LogInfo($"[ADAP Combat Hooks] installed={installed.Count}/{CombatSourcePlan.All.Length} failed={failed}; game validation still required.");
    }
    public static void Remove() {
        // Detaches newest first. A failed removal is logged and the rest still run; Log may be
        // null here.
        for(int i=installed.Count-1;i>=0;i--) { var r=installed[i]; try { HookEndpointManager.Unmodify(r.Method,r.Manipulator); } catch(Exception e) { Plugin.Log?.LogError("[ADAP Hook removal failed] "+r.Method+" "+e); } }
        installed.Clear();
    }
    /// <summary>
    /// Builds Cecil-style names so reflected signatures compare as text with spec.Method. Nested
    /// types use '/', by-ref adds '&amp;', and float? becomes
    /// "System.Nullable`1&lt;System.Single&gt;".
    /// </summary>
    static string TypeName(Type type) => type.IsByRef ? TypeName(type.GetElementType())+"&" : type.IsGenericType ? type.GetGenericTypeDefinition().FullName.Replace('+','/')+"<"+string.Join(",",type.GetGenericArguments().Select(TypeName))+">" : type.FullName.Replace('+','/');
    static string FullName(System.Reflection.MethodInfo method)=>TypeName(method.ReturnType)+" "+TypeName(method.DeclaringType)+"::"+method.Name+"("+string.Join(",",method.GetParameters().Select(p=>TypeName(p.ParameterType)))+")";
    static bool DamageRead(Instruction i) {
        if(i.OpCode!=OpCodes.Call && i.OpCode!=OpCodes.Callvirt || !(i.Operand is MethodReference m)) return false;
        return m.FullName=="System.Single RoR2.CharacterBody::get_damage()";
    }
    /// <summary>
    /// Branch operands print as "&lt;branch&gt;" because their offsets move whenever the body is
    /// edited.
    /// </summary>
    static string Text(Instruction i) => (i.Operand is Instruction || i.Operand is ILLabel) ? i.OpCode.Name+" <branch>" : i.OpCode.Name+(i.Operand==null?"":" "+i.Operand);
    /// <summary>
    /// Stored anchor text keeps its label, e.g. "brfalse.s IL_0042". Everything from " IL_" on
    /// becomes " &lt;branch&gt;" to match Text.
    /// </summary>
    static string AnchorText(string text) { int i=text.IndexOf(" IL_",StringComparison.Ordinal); return i<0?text:text.Substring(0,i)+" <branch>"; }
    internal static void Apply(ILContext il, SourceSpec spec) {
        var reads=il.Body.Instructions.Where(CombatSourceResolver.DamageRead).ToArray();
        // Every check here and in Select throws before the first edit, so a mismatch leaves the
        // body unchanged.
        if(reads.Length!=spec.ExpectedReads) throw new InvalidOperationException("Native read count changed: "+spec.Key);
        foreach(var anchor in spec.Anchors) { var read=reads[anchor.Ordinal]; int index=il.Body.Instructions.IndexOf(read); if(index<anchor.Before.Length || index+anchor.After.Length>=il.Body.Instructions.Count) throw new InvalidOperationException("Truncated anchor: "+spec.Key); for(int offset=0;offset<anchor.Before.Length;offset++) if(Text(il.Body.Instructions[index-anchor.Before.Length+offset])!=AnchorText(anchor.Before[offset])) throw new InvalidOperationException("Pre-anchor changed: "+spec.Key); for(int offset=0;offset<anchor.After.Length;offset++) if(Text(il.Body.Instructions[index+offset+1])!=AnchorText(anchor.After[offset])) throw new InvalidOperationException("Post-anchor changed: "+spec.Key); }
        var targets=spec.Rule==default(SourceRule) ? spec.Anchors.Select(a=>reads[a.Ordinal]).ToArray() : CombatSourceResolver.Select(il.Method,spec,reads);
        ParameterDefinition dotIndex=null,dotTotal=null;
        if(spec.Dot) {
            dotIndex=il.Method.Parameters.Single(p=>p.Name=="dotIndex"&&p.ParameterType.FullName=="RoR2.DotController/DotIndex");
            dotTotal=il.Method.Parameters.Single(p=>p.Name=="totalDamage"&&p.ParameterType.FullName=="System.Nullable`1<System.Single>");
        }
        Instruction gasline=null;
        if(spec.Gas) { var calls=il.Body.Instructions.Where(i=>i.Operand is MethodReference m&&m.FullName=="System.Void RoR2.DotController::InflictDot(RoR2.InflictDotInfo&)").ToArray(); if(calls.Length!=1) throw new InvalidOperationException("Gasoline InflictDot anchor changed."); gasline=calls[0]; }
        // Replace from last to first, preserving earlier instruction indices.
        foreach(var target in targets.Reverse()) {
            // The read itself becomes dup, so branches aimed at it still land on the new sequence.
            // The stack then goes body → body, body → body, native → adjusted damage.
            var original=target.OpCode; var originalOperand=target.Operand; target.OpCode=OpCodes.Dup; target.Operand=null;
            ILCursor cursor=new ILCursor(il); cursor.Goto(target,MoveType.After);
            cursor.Emit(original,(MethodReference)originalOperand);
            // The DoT variant also passes dotIndex and totalDamage, and skips the plain read
            // delegate.
            if(spec.Dot) { cursor.Emit(OpCodes.Ldarg,dotIndex); cursor.Emit(OpCodes.Ldarg,dotTotal); cursor.EmitDelegate<Func<CharacterBody,float,DotController.DotIndex,float?,float>>(IndependentDamage.Dot); continue; }
            cursor.EmitDelegate<Func<CharacterBody,float,float>>((body,native)=>IndependentDamage.Read(body,native,spec.Key,spec.NativeAuthority));
        }
        // The InflictDot call is turned into nop so branches to it stay valid. GasBurn consumes
        // the same InflictDotInfo address the call would have taken.
        if(gasline!=null) { gasline.OpCode=OpCodes.Nop; gasline.Operand=null; ILCursor cursor=new ILCursor(il); cursor.Goto(gasline,MoveType.After); cursor.EmitDelegate<BurnAdjustment>(IndependentDamage.GasBurn); }
    }
    /// <summary>
    /// Func cannot declare a ref parameter, so a named delegate carries InflictDotInfo by
    /// reference.
    /// </summary>
    delegate void BurnAdjustment(ref InflictDotInfo info);
}}
