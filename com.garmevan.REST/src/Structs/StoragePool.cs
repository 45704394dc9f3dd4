/*
 * A value type listing one storage pool's settings, mostly as public fields plus two
 * auto-properties; as a struct it is copied whole on assignment, and its nullable ints default to
 * null.
 */
namespace com.garmevan.REST.Structs
{
    public struct StoragePool
    {
        public int Id;
        public string Name;
        public SpaceManagementType SpaceManagementType;
        public int? Threshold;
        public int? RegionId;
        public string Password;
        public string Owner;
        public string UpgradeStartTime;
        public int? PerformanceId { get; set; }
        public int? RedundancyId { get; set; }
        public int? StorageProviderId;
    }
}
