// Stand-in for the cloud client library's motion library records (the library is not in this
// repository).
using System.Collections.Generic;
using JalvorixTeams.models.ValueObjects;

namespace JalvorixTeams.models
{
    public class RmpMotionAsset
    {
        public AssetId asset_id { get; set; }
        public string name { get; set; }
        public PriceTier price_tier { get; set; }
    }

    public class RmpOrganization
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class RmpCart
    {
        public string cart_id { get; set; }
        public List<RmpMotionAsset> item_lines { get; set; } = new List<RmpMotionAsset>();
    }

    public class RmpOrder
    {
        public List<RmpMotionAsset> item_lines { get; set; }

        public void CreateItemLinesList()
        {
            item_lines = new List<RmpMotionAsset>();
        }
    }

    /// <summary>An item the team owns.</summary>
    public class RmpItemEntitlement
    {
        public string item_id { get; set; }
    }

    public class RmpTopUpResponse
    {
    }
}
