/*
 * Applies the changes for one game session through ChangeManager: the power plan, then the game
 * process target, then each background process target, then optionally the timer. Every change
 * made is kept in a list so that Stop can restore it. Stop walks that list in reverse. If Start
 * fails partway, it calls Stop to undo whatever was already applied.
 */
namespace OptiControl;

public sealed class GameSession
{
    private readonly ChangeManager changes;private readonly IChangeTarget power;
    private readonly List<ChangeRecord> applied = new();private readonly IChangeTarget timer;
    private readonly Func<ProcessRow,IChangeTarget> backgroundTarget;
    private bool started;
    public IChangeTarget Process { get; }public string Name { get; }
    /// <summary>
    /// A session whose Stop failed keeps pending records, so it stays Active and a new Start is
    /// refused.
    /// </summary>
    public bool Active => started || applied.Any(r => r.Pending);
    public GameSession(ChangeManager manager, ProcessRow row) : this(manager,
        new PriorityTarget(row.Identity), row.Name, new PowerTarget(),
        new TimerLeaseTarget(Platform.TimerService, null), p => new PriorityTarget(p.Identity)) {}
    internal GameSession(ChangeManager manager, IChangeTarget process, string name,
        IChangeTarget powerTarget, IChangeTarget timerTarget, Func<ProcessRow,IChangeTarget> background)
    { changes = manager; Process = process; Name = name;
      power = powerTarget; timer=timerTarget; backgroundTarget=background; }
    /// <summary>
    /// Targets already equivalent to the wanted value are skipped and recorded nothing. If Apply
    /// throws, pending records added to the store since the count was taken are still kept, so Stop
    /// can undo partial work.
    /// </summary>
    private void ApplyIfNeeded(IChangeTarget target, string wanted)
    { if (target.Equivalent(target.Read(), wanted)) return;
      var before = changes.Store.Records.Count;
      try { applied.Add(changes.Apply(target, wanted)); }
      catch { applied.AddRange(changes.Store.Records.Skip(before).Where(r => r.Pending)); throw; }
    }
    public void Start(Guid plan, bool useTimer = false,
        IEnumerable<ProcessRow>? background = null)
    {
        if (Active) throw new InvalidOperationException("Ta sesja jest już aktywna.");
        try
        {
            if (Process.HasEnded) throw new InvalidOperationException("Wybrany proces zakończył się. Odśwież listę.");
            // Reading the process first means a failed read throws before the power plan changes.
            Process.Read();ApplyIfNeeded(power, Json.Encode(plan));
            ApplyIfNeeded(Process, Json.Encode(32768));
            // The game process itself and duplicate identities are excluded, so no target receives
            // two changes.
            foreach (var other in (background ?? Enumerable.Empty<ProcessRow>())
                .Where(p => p.Identity != Process.Target).DistinctBy(p => p.Identity))
                ApplyIfNeeded(backgroundTarget(other),Json.Encode(16384));
            if (useTimer) ApplyIfNeeded(timer, Json.Encode(true));
            started = true;
        }catch(Exception error)
        { try { Stop(); }catch (Exception undo) { throw new InvalidOperationException(error.Message+" Nie cofnięto całej sesji: "+undo.Message); } throw; }
    }
    public void Stop()
    { var errors=new List<string>();
      // Every pending record is attempted even after one restore fails. started is cleared only
      // when all restores succeed.
      foreach(var record in applied.AsEnumerable().Reverse().Where(r=>r.Pending))
      { try{changes.Restore(record);}catch(Exception error){errors.Add(error.Message);} }
      if(errors.Count > 0)throw new InvalidOperationException(string.Join(Environment.NewLine,errors));
      started = false; }
}
