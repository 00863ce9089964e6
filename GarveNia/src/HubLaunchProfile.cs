/*
 * Plain settings objects serialized with Newtonsoft.Json that describe a named launch profile and
 * its slots, each pairing a client, an account and a character by id. HubResolvedLaunchSlot holds
 * the same pairing as loaded objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarveNia
{
    public sealed class HubLaunchProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A profile that gives no expansion uses "vanilla".
        /// </summary>
        public string Expansion { get; set; } = "vanilla";
        public string WebsiteOrigin { get; set; }
        public List<HubLaunchSlot> Slots { get; set; } = new List<HubLaunchSlot>();
    }

    public sealed class HubLaunchSlot
    {
        public string ClientId { get; set; }
        public long AccountId { get; set; }
        public long CharacterGuid { get; set; }
    }

    public sealed class HubResolvedLaunchSlot
    {
        public HubClient Client { get; set; }
        public HubGameAccount Account { get; set; }
        public HubCharacter Character { get; set; }
    }
}
