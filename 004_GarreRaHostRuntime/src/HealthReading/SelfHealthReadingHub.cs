namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The reading's broadcast: the newest <see cref="SelfHealthReading"/>
/// and a change event. The event is best effort — a consumer that threw
/// must not take the producer's frame with it.
/// </summary>
internal sealed class SelfHealthReadingHub
{
    private SelfHealthReading _current = SelfHealthReading.None;

    public SelfHealthReading Current => Volatile.Read(ref _current);

    public event Action<SelfHealthReading>? Changed;

    public void Publish(SelfHealthReading reading)
    {
        // Stored before raising the event, so a handler that reads Current sees this reading.
        Volatile.Write(ref _current, reading);
        try
        {
            Changed?.Invoke(reading);
        }
        catch (Exception)
        {
            // See class comment.
        }
    }
}
