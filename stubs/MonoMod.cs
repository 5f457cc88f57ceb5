// Stand-in for MonoMod.RuntimeDetour (Hook and HookGen's HookEndpointManager), which can't be had
// here. The detours are real: they hand on to Lib.Harmony. Only void instance methods are hooked.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// A Hook built here does nothing until Apply is called, unlike MonoMod, whose constructor
        /// applies the hook by default.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply()
        {
            Detours.Add(from, to);
        }
    }

    internal static class Detours
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly ModuleBuilder originalsModule = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("Originals"), AssemblyBuilderAccess.Run).DefineDynamicModule("Originals");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        private static readonly Dictionary<MethodBase, MethodInfo> originals = new Dictionary<MethodBase, MethodInfo>();

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                // A copy of the unpatched body, so the last orig reaches it without the prefix.
                originals[method] = CopyOriginal(method);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Detours).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain))
            {
                chain.Remove(hook);
            }
        }

        private static MethodInfo CopyOriginal(MethodBase method)
        {
            Type[] parameters = new[] { method.DeclaringType }.Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
            TypeBuilder type = originalsModule.DefineType("Original" + originals.Count, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder standin = type.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.Static, typeof(void), parameters);
            ILGenerator il = standin.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Throw);
            MethodInfo copy = type.CreateType().GetMethod("Invoke");
            Harmony.ReversePatch(method, new HarmonyMethod(copy));
            return copy;
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            Delegate[] chain = hooks[__originalMethod].ToArray();
            if (chain.Length == 0)
            {
                return true;
            }
            Call(__originalMethod, chain, chain.Length - 1, __instance, __args);
            return false;
        }

        // Calls the hook at this level with an orig delegate that reaches the level below it,
        // and under the oldest hook the original body.
        private static void Call(MethodBase method, Delegate[] chain, int level, object instance, object[] args)
        {
            object[] withSelf = new[] { instance }.Concat(args).ToArray();
            if (level < 0)
            {
                originals[method].Invoke(null, BindingFlags.DoNotWrapExceptions, null, withSelf, null);
                return;
            }
            Delegate hook = chain[level];
            Type origType = hook.Method.GetParameters()[0].ParameterType;
            ParameterExpression[] origParameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression body = Expression.Call(typeof(Detours).GetMethod(nameof(Call), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(method, typeof(MethodBase)), Expression.Constant(chain), Expression.Constant(level - 1),
                Expression.Convert(origParameters[0], typeof(object)),
                Expression.NewArrayInit(typeof(object), origParameters.Skip(1).Select(p => Expression.Convert(p, typeof(object)))));
            Delegate orig = Expression.Lambda(origType, body, origParameters).Compile();
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { orig }.Concat(withSelf).ToArray(), null);
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            Detours.Add(method, hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            Detours.Remove(method, hookDelegate);
        }
    }
}
