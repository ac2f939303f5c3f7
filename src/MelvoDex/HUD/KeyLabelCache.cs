using System;
using System.Collections.Generic;

namespace MelvoDex.HUD
{
    /// <summary>
    /// One displayable label for the current token, re-reading the token at most once every
    /// <see cref="RefreshSeconds"/> and re-formatting only when the token changed.
    /// </summary>
    internal sealed class KeyLabelCache<TToken>
    {
        internal const float RefreshSeconds = 1f;

        private readonly Func<TToken> _readToken;
        private readonly Func<TToken, string> _format;

        internal KeyLabelCache(Func<TToken> readToken, Func<TToken, string> format)
        {
            _readToken = readToken;
            _format = format;
        }

        /// <summary>
        /// The label for this cache's current token; before the next refresh point the saved
        /// label is returned.
        /// </summary>
        internal string Get(float now)
        {
            // _next starts at negative infinity, so the first call always reads the token.
            if (now < _next)
                return _label;
            _next = now + RefreshSeconds;
            var token = _readToken();
            // The null label check forces a format on the first read, even when the token equals
            // default(TToken). A format returning null is retried at every refresh.
            if (_label == null || !EqualityComparer<TToken>.Default.Equals(token, _token))
            {
                _token = token;
                _label = _format(token);
            }
            return _label;
        }

        private TToken _token;
        private string _label;
        private float _next = float.NegativeInfinity;
    }
}
