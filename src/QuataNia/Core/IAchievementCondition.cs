/*
 * Contract for an achievement rule that reports whether it is earned and how far along it is.
 */
namespace QuataNia.Core
{
    public interface IAchievementCondition
    {
        bool IsEarned();
        float Progress { get; }
    }
}
