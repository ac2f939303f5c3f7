/*
 * Wraps an optional parameterless static bool method found by reflection. Bind looks it up and
 * builds a delegate. Read calls it and turns a missing delegate or any exception into false, and
 * logs only the first failure after each Bind or Clear.
 */
using System;
using System.Reflection;
using MelvoDex;

namespace BetterArmory
{
    internal sealed class AmmoReadoutOwnership
    {
        private readonly Action<string> _logFailure;
        private Func<bool> _owns;
        private bool _logged;

        internal AmmoReadoutOwnership(Action<string> logFailure)
        {
            _logFailure = logFailure;
        }

        internal void Bind(Type provider, string member)
        {
            var method = provider?.GetMethod(member, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            // With throwOnBindFailure false, CreateDelegate gives null when the method's return
            // type is not bool, so a mismatched member reads as absent.
            _owns = method == null ? null : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method, throwOnBindFailure: false);
            _logged = false;
        }

        internal bool Read()
        {
            var owns = _owns;
            if (owns == null)
            {
                return false;
            }

            try
            {
                return owns();
            }
            catch (Exception ex)
            {
                if (!_logged)
                {
                    _logged = true;
                    _logFailure?.Invoke(ex.GetBaseException().Message);
                }

                return false;
            }
        }

        internal void Clear()
        {
            _owns = null;
            _logged = false;
        }
    }
}
