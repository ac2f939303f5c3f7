// Stand-in for the DawnLib plug-in: namespaced keys, providers, purchase predicates and moon information.
using System;
using System.Collections.Generic;

namespace Dawn
{
    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }

        public string Key { get; }

        public bool Equals(NamespacedKey other) => other != null && Namespace == other.Namespace && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as NamespacedKey);

        public override int GetHashCode() => HashCode.Combine(Namespace, Key);

        public override string ToString() => Namespace + ":" + Key;
    }

    public sealed class NamespacedKey<T> : NamespacedKey
    {
        private NamespacedKey(string @namespace, string key) : base(@namespace, key)
        {
        }

        public static NamespacedKey<T> From(string @namespace, string key)
        {
            if (string.IsNullOrWhiteSpace(@namespace) || string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A namespaced key needs a namespace and a key.");
            }
            return new NamespacedKey<T>(Normalize(@namespace), Normalize(key));
        }

        internal static string Normalize(string text)
        {
            var chars = new List<char>(text.Length);
            foreach (char c in text.Trim().ToLowerInvariant())
            {
                chars.Add(char.IsLetterOrDigit(c) || c == '_' || c == '.' ? c : '_');
            }
            return new string(chars.ToArray());
        }
    }

    public interface IProvider<T>
    {
        T Provide();
    }

    public class FuncProvider<T> : IProvider<T>
    {
        private readonly Func<T> _func;

        public FuncProvider(Func<T> func)
        {
            _func = func ?? throw new ArgumentNullException(nameof(func));
        }

        public T Provide() => _func();
    }

    public interface IContextualProvider<T, TInfo, TContext>
    {
        T Provide(TInfo info, TContext context);
    }

    public interface ITerminalPurchasePredicate
    {
        TerminalPurchaseResult CanPurchase();
    }

    public sealed class TerminalPurchaseResult
    {
        private TerminalPurchaseResult(bool purchasable, bool hidden)
        {
            Purchasable = purchasable;
            IsHidden = hidden;
        }

        internal bool Purchasable { get; }

        internal bool IsHidden { get; }

        public static TerminalPurchaseResult Success() => new TerminalPurchaseResult(true, false);

        public static TerminalPurchaseResult Hidden() => new TerminalPurchaseResult(false, true);
    }

    // The level a scrap spawn weight is asked for.
    public sealed class SpawnWeightContext
    {
        internal SpawnWeightContext(SelectableLevel level)
        {
            Level = level;
        }

        internal SelectableLevel Level { get; }
    }

    public sealed class DawnMoonInfo
    {
        internal DawnMoonInfo(SelectableLevel level)
        {
            Level = level;
            string name = level != null ? GetNumberlessPlanetName() : null;
            Key = NamespacedKey<DawnMoonInfo>.From("lethal_company", string.IsNullOrWhiteSpace(name) ? "unknown" : name);
        }

        public NamespacedKey<DawnMoonInfo> Key { get; }

        public SelectableLevel Level { get; }

        // "41 Experimentation" gives "Experimentation".
        public string GetNumberlessPlanetName()
        {
            string name = Level?.PlanetName ?? string.Empty;
            int start = 0;
            while (start < name.Length && (char.IsDigit(name[start]) || char.IsWhiteSpace(name[start])))
            {
                start++;
            }
            return name.Substring(start).Trim();
        }

        // Tags a moon was given by registrations; the stand-in keeps none for the game's own moons.
        public IEnumerable<NamespacedKey> AllTags() => Tags;

        internal List<NamespacedKey> Tags { get; } = new List<NamespacedKey>();
    }
}
