// Stand-in for the DawnLib plug-in: item definitions and the builders that fill their shop entry and scrap weights.
using System;

namespace Dawn
{
    public sealed class DawnItemInfo
    {
        internal DawnItemInfo(NamespacedKey<DawnItemInfo> key, Item item)
        {
            Key = key;
            Item = item;
        }

        internal NamespacedKey<DawnItemInfo> Key { get; }

        internal Item Item { get; }

        internal bool InShop { get; set; }

        internal IProvider<int> Cost { get; set; }

        internal ITerminalPurchasePredicate PurchasePredicate { get; set; }

        internal TerminalNode InfoNode { get; set; }

        internal Func<DawnMoonInfo, SpawnWeightContext, int?> ScrapWeight { get; set; }

        // The shop price now: the cost provider, or the item's own worth.
        internal int CurrentPrice() => Cost != null ? Math.Max(0, Cost.Provide()) : Item.creditsWorth;

        internal TerminalPurchaseResult CurrentPurchaseResult() =>
            PurchasePredicate != null ? PurchasePredicate.CanPurchase() : TerminalPurchaseResult.Success();
    }

    public class ItemInfoBuilder
    {
        private readonly DawnItemInfo _info;

        internal ItemInfoBuilder(DawnItemInfo info)
        {
            _info = info;
        }

        public ItemInfoBuilder DefineShop(Action<ShopBuilder> callback)
        {
            _info.InShop = true;
            callback?.Invoke(new ShopBuilder(_info));
            return this;
        }

        public ItemInfoBuilder DefineScrap(Action<ScrapBuilder> callback)
        {
            _info.ScrapWeight = (moon, context) => 0;
            callback?.Invoke(new ScrapBuilder(_info));
            return this;
        }

        public class ShopBuilder
        {
            private readonly DawnItemInfo _info;

            internal ShopBuilder(DawnItemInfo info)
            {
                _info = info;
            }

            public ShopBuilder OverrideCost(IProvider<int> cost)
            {
                _info.Cost = cost;
                return this;
            }

            public ShopBuilder SetPurchasePredicate(ITerminalPurchasePredicate predicate)
            {
                _info.PurchasePredicate = predicate;
                return this;
            }

            public ShopBuilder OverrideInfoNode(TerminalNode infoNode)
            {
                _info.InfoNode = infoNode;
                return this;
            }
        }

        public class ScrapBuilder
        {
            private readonly DawnItemInfo _info;

            internal ScrapBuilder(DawnItemInfo info)
            {
                _info = info;
            }

            public ScrapBuilder SetWeights(Action<WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>> callback)
            {
                var table = new WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>();
                callback?.Invoke(table);
                _info.ScrapWeight = table.Build();
                return this;
            }
        }
    }

    public class WeightTableBuilder<TBase, TContext>
    {
        private Func<TBase, TContext, int?> _global = (info, context) => 0;

        public WeightTableBuilder<TBase, TContext> SetGlobalWeight(int weight)
        {
            _global = (info, context) => weight;
            return this;
        }

        public WeightTableBuilder<TBase, TContext> SetGlobalWeight(IContextualProvider<int?, TBase, TContext> provider)
        {
            _global = provider.Provide;
            return this;
        }

        internal Func<TBase, TContext, int?> Build() => _global;
    }
}
