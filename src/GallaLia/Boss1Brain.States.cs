/*
 * The other part of Boss1Brain: the contract its behaviour states share.
 */
namespace GallaLia
{
    public partial class Boss1Brain
    {
        private interface Boss1BehaviorState : IBehaviorState<Boss1Brain, BehaviorState> { }
    }
}
