/*
 * Player grades listed from Beginner to InternationalMaster; Beginner is the default value.
 */
namespace ALDENO.Services;

public enum Rank
{
    Beginner,
    Grade5,
    Grade4,
    Grade3,
    Grade2,
    Grade1,
    MasterCandidate,
    Master,
    InternationalMaster
}
