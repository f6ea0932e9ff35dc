using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// This is a helper class that simplifies resetting
    /// the static properties of those objects that have them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This was primarily needed for the command set version #2 implementation
    /// for backward compatibility and unit testing.
    /// </para>
    /// <para>
    /// Class will execute a series of Action delegates when registered.
    /// Action delegates are defined in Calling classes using the
    /// following pattern:
    /// <code>
    /// static void ResetStaticMembers()
    /// {
    ///     // static member resets in this class.
    /// }
    /// </code>
    /// </para>
    /// </remarks>
    public static class InstConfigStaticResetter
    {
        /// <summary> Could be used to change the output information level. </summary>
        static private TraceSwitch _debugSwitch =
            new TraceSwitch("StaticResetHandler", "Control debug output verbosity for this class", "2");

        #region State and action delegate helper methods.

        /// <summary> Locking object for static use. </summary>
        private static object _stateLock = new object();

        /// <summary> Keep track of the methods to execute when reseeting. </summary>
        static Dictionary<Type, Action> _resetMethodTable = new Dictionary<Type, Action>();

        /// <summary>
        /// Register a class containing static members as well as an Action
        /// delegate to use to reset the static members to their defaults.
        /// </summary>
        /// <param name="classWithStatics">Class that has GetType() defined
        /// as "this" (i.e. this.GetType()).</param>
        /// <param name="resetMethod">Method to execute for the reset action.</param>
        /// <remarks>
        /// The expected syntax for the resetMethod (action delegate) is:
        /// <code>
        /// static void ResetStaticMembers()
        /// {
        ///     // static member resets in this class.
        /// }
        /// </code>
        /// If the class is already registered, its prior reset method is replaced.
        /// </remarks>
        internal static void Register(Type classWithStatics, Action resetMethod)
        {
            // All table access goes through _stateLock. Monitor locks are re-entrant, so a reset
            // action running inside Reset may call Register or Unregister on the same thread
            // without deadlocking.
            lock (_stateLock)
            {
                // Each type holds at most one reset action. A repeat registration overwrites the
                // old one instead of calling Add, which would throw on a duplicate key.
                if (_resetMethodTable.ContainsKey(classWithStatics))
                {
                    DebugReport("Register",
                        "class already registered, replacing prior value",
                        classWithStatics, TraceLevel.Warning);

                    _resetMethodTable[classWithStatics] = resetMethod;
                }
                else
                {
                    DebugReport("Register",
                        "registering reset method",
                        classWithStatics, TraceLevel.Info);

                    _resetMethodTable.Add(classWithStatics, resetMethod);
                }
            }
        }

        /// <summary>
        /// Un-register a class containing static member as well as the
        /// action delegate to use for resetting.
        /// </summary>
        /// <param name="classWithStatics">Class that has GetType() defined
        /// as "this" (i.e. this.GetType()).</param>
        /// <remarks>
        /// We should not need this since the various classes using this
        /// feature are using the class GetType() as their key, and
        /// those references should have the same lifetime as this
        /// all inclusive Resetter class.
        /// </remarks>
        internal static void Unregister(Type classWithStatics)
        {
            lock (_stateLock)
            {
                // Unregistering a type that was never registered does nothing.
                if (_resetMethodTable.ContainsKey(classWithStatics))
                {
                    DebugReport("Unregister",
                        "un-registering reset method",
                        classWithStatics, TraceLevel.Info);

                    _resetMethodTable.Remove(classWithStatics);
                }
            }
        }

        /// <summary>
        /// Execute all reset methods registered with the Reseter.
        /// </summary>
        public static void Reset()
        {
            // Logged at Warning so it shows at the switch's default level "2" (Warning). Info and
            // Verbose reports below are suppressed unless the switch is raised to 3 or 4.
            DebugReport("Reset",
                string.Format("{0} classes being reset", _resetMethodTable.Count),
                null, TraceLevel.Warning);

            lock (_stateLock)
            {
                // use this to allow safe removal and addition of entries while iterating
                Type[] currentKeys = _resetMethodTable.Keys.ToArray();

                // Actions run in the dictionary's enumeration order, which is not guaranteed to
                // match registration order. Reset actions should not depend on each other's order.
                foreach (Type classWithStatics in currentKeys)
                {
                    DebugReport("Reset",
                        "resetting static members",
                        classWithStatics, TraceLevel.Verbose);

                    Action action = _resetMethodTable[classWithStatics];
                    // A null action may be registered and is skipped.
                    if (null != action)
                    {
                        action();
                    }
                }
            }
        }
        #endregion

        /// <summary> Helper method that makes the code somewhat simpler. </summary>
        /// <param name="callingMethod">The method that needs the debug report.</param>
        /// <param name="msg">The message for the debug report.</param>
        /// <param name="classWithStatics">(Optional) Class containing the statics.</param>
        /// <param name="traceLevel">(Optional) Once set to report information on the
        /// report will show up.</param>
        /// <param name="callingMethodClass">Class containing the 'callingMethod'</param>
        private static void DebugReport(string callingMethod,
            string msg,
            Type classWithStatics = null,
            TraceLevel traceLevel = TraceLevel.Info,
            string callingMethodClass = null)
        {
            // check trace level (don't create strings for debug output if not needed)
            if (_debugSwitch.Level < traceLevel)
            {
                return;
            }

            // Reports from this class pass no class name, so this class's own name is used.
            if (string.IsNullOrEmpty(callingMethodClass))
            {
                callingMethodClass = typeof(InstConfigStaticResetter).Name;
            }

            // A bare name gets "()" appended, e.g. "Reset" becomes "Reset()". A name already
            // ending in ")" is left as is.
            if (!callingMethod.EndsWith(")"))
            {
                callingMethod = callingMethod + "()";
            }

            // With no type the last part is empty, and TrimEnd removes the trailing space the
            // format leaves, e.g. "InstConfigStaticResetter.Reset()".
            string staticClass
                = (classWithStatics == null) ? string.Empty : ("class: " + classWithStatics.Name);

            RegAndConfigHelper.ReportDebugStatus(
                string.Format("{0}.{1} {2}", callingMethodClass, callingMethod, staticClass).TrimEnd(), msg);
        }
    }
}
