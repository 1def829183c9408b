// Stand-in support, not a library: the players of one lobby live in one process, so every
// stand-in static that is a player's own (local id, host role, hands, UserData folder,
// microphone, coroutines, message inbox) is kept on that player's Seat. Seat.Current is the
// player whose frame or message is being run.
namespace Stubs;

public sealed class Seat
{
    public static Seat Current { get; private set; } = new("default");
    /// <summary>Called with the seat left and the seat entered, so a host program can switch its own statics.</summary>
    public static Action<Seat, Seat> Entering;
    public readonly string Name;
    private readonly Dictionary<Type, object> state = [];
    private readonly Queue<Action> inbox = new();
    public Seat(string name) => Name = name;

    /// <summary>This seat's own copy of a stand-in's statics.</summary>
    public T Get<T>() where T : class, new()
    {
        if (!state.TryGetValue(typeof(T), out object value)) state[typeof(T)] = value = new T();
        return (T)value;
    }

    /// <summary>Makes this seat current and returns the seat that was current before.</summary>
    public Seat Enter()
    {
        Seat previous = Current;
        Current = this;
        Entering?.Invoke(previous, this);
        return previous;
    }

    /// <summary>Runs an action as this seat, then goes back to the seat that was current.</summary>
    public void Run(Action action)
    {
        Seat previous = Enter();
        try { action(); }
        finally { previous.Enter(); }
    }

    /// <summary>Queues work (a received message) for this seat's next frame.</summary>
    public void Post(Action action) { lock (inbox) inbox.Enqueue(action); }

    /// <summary>Runs the queued work as this seat; the host program calls it in each frame.</summary>
    public void Drain()
    {
        Run(() =>
        {
            while (true)
            {
                Action next;
                lock (inbox) { if (inbox.Count == 0) return; next = inbox.Dequeue(); }
                next();
            }
        });
    }
}
