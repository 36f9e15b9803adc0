namespace DraneRia.Core.Services;

/// <summary>A system event (network up, USB volume arrival) that fires jobs of its TriggerType.</summary>
public interface IEventTriggerSource : IDisposable
{
    string TriggerType { get; }
    event EventHandler Fired;
    void Start();
}
