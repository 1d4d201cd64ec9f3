/*
 * Adds a Reload button to the LethalConfig settings page without a compile-time reference to it.
 * Poll returns early on each call until the plugin's GUID appears among loaded plugins, giving up
 * after 20 realtime seconds, and then makes a single attempt. That attempt finds the button item
 * and manager types by name, picks a button constructor and an AddConfigItem overload, and fills
 * constructor arguments from parameter names plus a delegate to OnReloadClicked. It then registers
 * the item. Each outcome logs once and sets _resolved, so later polls return at once.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    internal static class LethalConfigBridge
    {
        private const string ConfigGuid = "ainavt.lc.lethalconfig";
        private const string ButtonItemTypeName = "LethalConfig.ConfigItems.GenericButtonConfigItem";
        private const string ManagerTypeName = "LethalConfig.LethalConfigManager";
        private const string Section = "General";
        private const string ButtonName = "Reload";
        private const string ButtonText = "Reload";
        private const string Description = "Re-read the lyric and the music folders now, inside the running game: songs and .lrc files added while the game is up are indexed without a restart. Safe to press at any time; nothing is written to disk.";

        private const float GiveUpAfterSeconds = 20f;
        private static bool _resolved;
        /// <summary>
        /// -1 marks that no poll has yet seen the plugin missing; the 20-second wait counts from
        /// the first such poll.
        /// </summary>
        private static float _firstPollTime = -1f;

        internal static void Poll(ManualLogSource log)
        {
            if (_resolved)
            {
                return;
            }

            if (!Chainloader.PluginInfos.ContainsKey(ConfigGuid))
            {
                if (_firstPollTime < 0f)
                {
                    _firstPollTime = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - _firstPollTime >= GiveUpAfterSeconds)
                {
                    // Giving up is final; the plugin is not looked for again.
                    _resolved = true;
                    log.LogInfo("[Reload] LethalConfig was not found, so no Reload button was added. Reloading the lyric and music folders from inside the game needs it installed.");
                }

                return;
            }

            // Set before the attempt so a failure below is logged once and not retried on each
            // poll.
            _resolved = true;

            try
            {
                Type buttonItemType = FindType(ButtonItemTypeName);
                Type managerType = FindType(ManagerTypeName);
                if (buttonItemType == null || managerType == null)
                {
                    log.LogWarning("[Reload] LethalConfig is loaded but does not expose " + ButtonItemTypeName + " / " + ManagerTypeName + "; the Reload button was skipped.");
                    return;
                }

                ConstructorInfo buttonConstructor = FindButtonConstructor(buttonItemType);
                bool takesAssembly;
                MethodInfo addConfigItem = FindAddConfigItem(managerType, buttonItemType, out takesAssembly);
                if (buttonConstructor == null || addConfigItem == null)
                {
                    log.LogWarning("[Reload] this LethalConfig version does not offer a button item with the expected signature (found: " + DescribeConstructors(buttonItemType) + "); the Reload button was skipped.");
                    return;
                }

                object buttonItem = CreateButton(buttonConstructor);
                if (buttonItem == null)
                {
                    log.LogWarning("[Reload] the button item of this LethalConfig version takes parameters this bridge does not know; the Reload button was skipped.");
                    return;
                }

                // The two-parameter overload receives this mod's assembly.
                object[] addArguments = takesAssembly
                    ? new object[] { buttonItem, typeof(LethalConfigBridge).Assembly }
                    : new object[] { buttonItem };
                object accepted = addConfigItem.Invoke(null, addArguments);
                // Only an explicit false counts as refusal; a void or non-bool return is taken as
                // success.
                if (accepted is bool && !(bool)accepted)
                {
                    log.LogWarning("[Reload] LethalConfig did not accept the Reload button for the LyricDisplay assembly; the Reload button was not added.");
                    return;
                }

                log.LogInfo("[Reload] added the Reload button to the LethalConfig page of this mod.");
            }
            catch (Exception exception)
            {
                log.LogWarning("[Reload] the Reload button could not be added: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds one argument per parameter: delegate parameters get a callback and strings get a
        /// value chosen from the parameter name. Any other type, or a callback that cannot be
        /// built, makes the whole call return null.
        /// </summary>
        private static object CreateButton(ConstructorInfo buttonConstructor)
        {
            ParameterInfo[] parameters = buttonConstructor.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                if (IsCallbackType(parameterType))
                {
                    arguments[i] = CreateCallback(parameterType);
                    if (arguments[i] == null)
                    {
                        return null;
                    }
                }
                else if (parameterType == typeof(string))
                {
                    arguments[i] = PickString(parameters[i].Name);
                }
                else
                {
                    return null;
                }
            }

            return buttonConstructor.Invoke(arguments);
        }

        /// <summary>
        /// Checks run in order and the first match wins. "sectionName" gives the section because
        /// section is tested before name, "buttonText" gives the button text, "tooltip" gives the
        /// description, and an unrecognised name such as "id" gets an empty string.
        /// </summary>
        private static string PickString(string parameterName)
        {
            string name = (parameterName ?? string.Empty).ToLowerInvariant();
            if (name.Contains("section") || name.Contains("category") || name.Contains("location"))
            {
                return Section;
            }

            if (name.Contains("text"))
            {
                return ButtonText;
            }

            if (name.Contains("description") || name.Contains("tooltip"))
            {
                return Description;
            }

            if (name.Contains("name") || name.Contains("title"))
            {
                return ButtonName;
            }

            return string.Empty;
        }

        private static bool IsCallbackType(Type parameterType)
        {
            return typeof(Delegate).IsAssignableFrom(parameterType);
        }

        /// <summary>
        /// Action is bound directly. Any other delegate type must return void and take no
        /// parameters, and is bound to OnReloadClicked by reflection. A null return makes
        /// CreateButton give up.
        /// </summary>
        private static Delegate CreateCallback(Type delegateType)
        {
            if (delegateType == typeof(Action))
            {
                return (Action)OnReloadClicked;
            }

            MethodInfo invoke = delegateType.GetMethod("Invoke");
            if (invoke == null || invoke.ReturnType != typeof(void) || invoke.GetParameters().Length != 0)
            {
                return null;
            }

            MethodInfo target = typeof(LethalConfigBridge).GetMethod(nameof(OnReloadClicked), BindingFlags.NonPublic | BindingFlags.Static);
            if (target == null)
            {
                return null;
            }

            try
            {
                return Delegate.CreateDelegate(delegateType, target);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only public constructors whose parameters are all strings or delegates, with
        /// exactly one delegate among them. A five-parameter match is returned at once; otherwise
        /// the first acceptable one is kept, and null means none qualified.
        /// </summary>
        private static ConstructorInfo FindButtonConstructor(Type buttonItemType)
        {
            ConstructorInfo fallback = null;
            ConstructorInfo[] constructors = buttonItemType.GetConstructors();
            for (int i = 0; i < constructors.Length; i++)
            {
                ParameterInfo[] parameters = constructors[i].GetParameters();
                int callbacks = 0;
                bool acceptable = true;
                for (int p = 0; p < parameters.Length; p++)
                {
                    if (IsCallbackType(parameters[p].ParameterType))
                    {
                        callbacks++;
                    }
                    else if (parameters[p].ParameterType != typeof(string))
                    {
                        acceptable = false;
                        break;
                    }
                }

                if (!acceptable || callbacks != 1)
                {
                    continue;
                }

                if (parameters.Length == 5)
                {
                    return constructors[i];
                }

                if (fallback == null)
                {
                    fallback = constructors[i];
                }
            }

            return fallback;
        }

        /// <summary>
        /// Prefers an overload taking the item and an Assembly, returned as soon as found with
        /// takesAssembly true. Otherwise it falls back to the first one-parameter overload whose
        /// parameter type accepts the button item, with takesAssembly false, or null.
        /// </summary>
        private static MethodInfo FindAddConfigItem(Type managerType, Type buttonItemType, out bool takesAssembly)
        {
            MethodInfo fallback = null;
            MethodInfo[] methods = managerType.GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo candidate = methods[i];
                if (candidate.Name != "AddConfigItem")
                {
                    continue;
                }

                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType.IsAssignableFrom(buttonItemType) && parameters[1].ParameterType == typeof(Assembly))
                {
                    takesAssembly = true;
                    return candidate;
                }

                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(buttonItemType) && fallback == null)
                {
                    fallback = candidate;
                }
            }

            takesAssembly = false;
            return fallback;
        }

        /// <summary>
        /// Lists each public constructor's parameter type names for the warning, for example
        /// "(String, String, Action) (String, Action)", or "(none public)" when there are none.
        /// </summary>
        private static string DescribeConstructors(Type buttonItemType)
        {
            ConstructorInfo[] constructors = buttonItemType.GetConstructors();
            if (constructors.Length == 0)
            {
                return "(none public)";
            }

            string[] described = new string[constructors.Length];
            for (int i = 0; i < constructors.Length; i++)
            {
                ParameterInfo[] parameters = constructors[i].GetParameters();
                string[] types = new string[parameters.Length];
                for (int p = 0; p < parameters.Length; p++)
                {
                    types[p] = parameters[p].ParameterType.Name;
                }

                described[i] = "(" + string.Join(", ", types) + ")";
            }

            return string.Join(" ", described);
        }

        /// <summary>
        /// Catches nothing itself; an exception from an assembly reaches Poll's catch and is logged
        /// as a warning.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Bound as the button's callback. Does nothing when no plugin instance exists; otherwise
        /// calls ReloadIndexes, passing "LethalConfig".
        /// </summary>
        private static void OnReloadClicked()
        {
            LyricDisplayPlugin plugin = LyricDisplayPlugin.Instance;
            if (plugin == null)
            {
                return;
            }

            plugin.ReloadIndexes("LethalConfig");
        }
    }
}
