/*
 * The account line that Settings shows: subscription status, plan and trial days left.
 */
namespace SysaTo.Core.Interfaces;

public class AccountStatus
{
    public string Status { get; set; } = "unknown";
    public string Plan { get; set; } = "unknown";
    public int TrialDaysRemaining { get; set; }
}
