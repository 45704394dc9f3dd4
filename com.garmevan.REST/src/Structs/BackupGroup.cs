/*
 * Holds one backup group's settings as public get/set properties with no behaviour of their own, a
 * shape that a JSON serializer such as Newtonsoft's can fill by property name. Properties typed
 * int?, DateTime? or string can carry null for absent values, while plain int, bool and DateTime
 * ones fall back to 0, false or DateTime.MinValue when the data leaves them out.
 */
using System;

namespace com.garmevan.REST.Structs
{
    public class BackupGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string GroupPath { get; set; }
        public int GroupType { get; set; }
        /// <summary>
        /// Nullable, so a value missing from the data stays null rather than becoming 0.
        /// </summary>
        public int? ParentId { get; set; }
        public int? BackupServerId { get; set; }
        public string StorageServerIp { get; set; }
        public int? StorageServerPort { get; set; }
        public int? SisBehaviour { get; set; }
        public int? SmallFileThreshold { get; set; }
        public int? StoragePoolId { get; set; }
        public string StoragePool { get; set; }
        public string GroupKey { get; set; }
        public string AdminKey { get; set; }
        public int MaxUsers { get; set; }
        public int MaxSize { get; set; }
        public int OverSpill { get; set; }
        public bool Demo { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// Nullable unlike CreatedOn, so it can be left unset.
        /// </summary>
        public DateTime? DisableDate { get; set; }
        public int DefaultLimit { get; set; }
        public bool ForceAdvert { get; set; }
        public int NotifyType { get; set; }
        public int? RollupWindowMin { get; set; }
        public int? RollupWindowMax { get; set; }
        public bool RollupMonthly { get; set; }
        public int RollupCount { get; set; }
        public int? RollupCountOnMirror { get; set; }
        public string AccountManager { get; set; }
        public int? DisableAccountAfter { get; set; }
        public int? DeleteAccountAfter { get; set; }
        public bool MirroringEnabled { get; set; }
        public int? MirrorPriority { get; set; }
        public bool RestoreFromMirrorEnabled { get; set; }
        public int AutoUpdate { get; set; }
        public bool HSMEnabled { get; set; }
        public bool BakReferEnabled { get; set; }
        /// <summary>
        /// Non-nullable, so an absent value reads as DateTime.MinValue and a JSON null cannot be
        /// stored here.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModifiedBy { get; set; }
        public bool Deleted { get; set; }
        public string NotificationEmails { get; set; }
        public string NotificationEmailsSender { get; set; }
        public string AdvertURL { get; set; }
        public string GroupMessage { get; set; }
        public string NotifyMessage1 { get; set; }
        public string NotifyMessage2 { get; set; }
        public string NotifyMessage3 { get; set; }
        public string ProfiledSettings { get; set; }
    }
}
