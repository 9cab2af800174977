/*
 * Shapes for channel-member data as it comes back from the lookups service and the seed data:
 * RequesterDto carries a member's codes and optional region, segment, class and distributor ids,
 * and each CriteriaDto entry holds an optional target.
 */
namespace EVBERO.CommissionEngine.DummyData
{
    // A channel member (dealer, distributor ...) of the channel-member directory.
    public class RequesterDto
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public long? DistributerId { get; set; }
        public long? RegionID { get; set; }
        public long? SegmentId { get; set; }
        public int? RequesterClassId { get; set; }
        public int RequesterClassType { get; set; }
        public string MasterId { get; set; }
        public string TypeCode { get; set; }
        public string LegacyCode { get; set; }
        public string RevShareCode { get; set; }
        public List<string> RevShareCodes { get; set; }
        public string RequesterName { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly created member has no criteria rather than null.
        /// </summary>
        public List<CriteriaDto> Criterias { get; set; } = new List<CriteriaDto>();
    }

    public class CriteriaDto
    {
        public int? Target { get; set; }
    }

    public enum StatusEnum { }

    public enum RejectionReasonEnum { }
}
