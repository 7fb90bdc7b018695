/*
 * Declares the shared gravity levels and the contracts for AI behaviour states and for saving and
 * restoring components and objects, which other code implements.
 */
namespace GallaLia
{
    [System.Serializable]
    public enum GravityLevel { High, Normal, Low, Zero }
    internal interface IBehaviorState<TBrain, TBehaviorState>
    {
        void Begin(TBrain brain);
        TBehaviorState Update(float deltaTime);
        void End();
        TBrain Brain { get; }
    }
    public interface ISavedComponent
    {
        string Save();
        /// <summary>
        /// Restore receives a version with the data, matching the SaveVersion the component
        /// reports.
        /// </summary>
        void Restore(int version, string data);
        void PostRestore();
        int SaveVersion { get; }
    }

    public interface ISavedObject
    {
        string Save();
        void Restore(string data);
        void PostRestore();
        string ObjectBundle { get; }
        string ObjectType { get; }
        string Name { get; }
    }
}
