/*
 * No member equals 0, so default(PurchaseStatus) is unnamed.
 */
using System;
namespace DORTAVO.Data
{

    [Serializable()]
    public enum PurchaseStatus
	{
        Trial_Invalidity = -2,
        Invalidity = -1,
        Contract = 1,
        Trial_Contract = 2
	};
}
