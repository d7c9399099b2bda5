/*
 * Stops a playing sound by its playing id. It finds the sound engine's StopPlayingID method by
 * reflection across all loaded assemblies instead of referencing it directly. The exact
 * single-uint overload is searched for once and cached. If that overload is absent, any overload
 * whose first parameter is a uint is found and called with defaulted extra arguments. Every
 * exception is swallowed, so a failed stop does nothing and reports nothing.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Parry
{
    internal static class AkStop
    {
        /// <summary>
        /// Cached StopPlayingID(uint) overload; stays null if the one-time search found none.
        /// </summary>
        private static MethodInfo stop;
        /// <summary>
        /// Fallback overload whose first parameter is uint; it is searched for again on each call
        /// while it is still null.
        /// </summary>
        private static MethodInfo stopAny;
        /// <summary>
        /// Set before the first search, so the exact-overload scan runs only once even if it finds
        /// nothing or throws.
        /// </summary>
        private static bool searched;

        internal static void Stop(uint id)
        {
            // A playing id of 0 is treated as nothing to stop, so no reflection work is done.
            if (id == 0)
            {
                return;
            }
            try
            {
                if (!searched)
                {
                    searched = true;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type = null;
                        try
                        {
                            // The empty catch keeps an assembly that throws when inspected from
                            // ending the scan of the remaining assemblies.
                            type = asm.GetType("AkSoundEngine", false);
                        }
                        catch
                        {
                        }
                        if (type == null)
                        {
                            continue;
                        }
                        stop = type.GetMethod("StopPlayingID", new Type[] { typeof(uint) });
                        if (stop != null)
                        {
                            break;
                        }
                    }
                }
                if (stop != null)
                {
                    stop.Invoke(null, new object[] { id });
                    return;
                }
                if (stopAny == null)
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type = null;
                        try
                        {
                            type = asm.GetType("AkSoundEngine", false);
                        }
                        catch
                        {
                        }
                        if (type == null)
                        {
                            continue;
                        }
                        foreach (var m in type.GetMethods())
                        {
                            var ps = m.GetParameters();
                            if (m.Name == "StopPlayingID" && ps.Length >= 1 && ps[0].ParameterType == typeof(uint))
                            {
                                stopAny = m;
                                break;
                            }
                        }
                        if (stopAny != null)
                        {
                            break;
                        }
                    }
                }
                if (stopAny != null)
                {
                    var ps = stopAny.GetParameters();
                    var args = new object[ps.Length];
                    args[0] = id;
                    for (int i = 1; i < ps.Length; i++)
                    {
                        // Extra parameters get defaults: int becomes 0, other value types their
                        // zeroed instance, and reference types null. For example, an overload
                        // (uint, int, int) is called as (id, 0, 0).
                        args[i] = ps[i].ParameterType == typeof(int) ? (object)0 : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    }
                    stopAny.Invoke(null, args);
                }
            }
            catch
            {
            }
        }
    }
}
