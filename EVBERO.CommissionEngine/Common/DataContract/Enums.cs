namespace EVBERO.CommissionEngine.Common.DataContract
{
    // Status of an evaluation result. The status views report Calculated when a transaction's
    // results do not share one status; the reports read 4 as approved.
    public enum StatusEnum
    {
        New = 1,
        UnApprove = 2,
        Evaluated = 3,
        Approve = 4,
        Reject = 5,
        Suspend = 6,
        RejectPayment = 7,
        Paid = 8,
        Calculated = 9,
        Approved = 10
    }

    public enum Requester
    {
        Dealer = 1,
        Distributor = 2,
        Sub_Dealer = 3,
        Retail_Shop = 4
    }

    // ApprovedToBePaid puts a payout back into the payout flow (ResubmitPayoutCommission).
    public enum PaymentStatusEnum
    {
        ApprovedToBePaid = 1,
        Paid = 2,
        Failed = 3
    }

    public enum PaymentMethod
    {
        BankTransfer = 1,
        Cash = 2
    }

    public enum ProductType { Prepaid, Postpaid }

    public enum SystemTableIdEnum { Regions = 1, Areas = 2 }

    public enum ReportGroupTypeEnum { Uncategorized, Dealer, Payload }

    public enum ActivityTypeEnums { None, NewConnection, DueService, PaymentCollection }

    // Compared with the status of a result: approved, unapproved and rejected.
    public enum CommissionStatusEnums { Earned = 4, Pending = 2, Rejected = 5 }

    public enum InstantCommissionTypeEnum { OrderHistory, PaymentHistory, UpgradeHistory }

    public enum SchemaEnum { RevenueShareScheme }

    public enum EvaluationResultStatus { Approved = 4 }

    public enum XmlType { CommissionTransaction }

    public enum LogType { Information, Exception, EntryPoint }
}
