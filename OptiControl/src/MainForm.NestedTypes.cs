/*
 * Holds helper types nested in MainForm. StartupDisplayRow and StartupProcessDisplayRow are plain
 * row models for startup entries and processes. ShellOwnerWindow presents a stored native handle
 * as an IWin32Window. SessionMonitorFixture builds a MainForm over a ChangeManager and a
 * game-session runtime backed by in-memory targets, and UiFixture is a simpler in-memory change
 * target. NavigationGroup sets the visibility of a sidebar header and its buttons from the
 * simple-view flag and the header state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Security.Principal;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using DataFormats = System.Windows.Forms.DataFormats;
using DragDropEffects = System.Windows.Forms.DragDropEffects;
using DragEventArgs = System.Windows.Forms.DragEventArgs;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Icon = System.Drawing.Icon;
using Image = System.Drawing.Image;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using Size = System.Drawing.Size;
using SizeF = System.Drawing.SizeF;
using SystemFonts = System.Drawing.SystemFonts;

namespace OptiControl;

public sealed partial class MainForm : System.Windows.Forms.Form
{
	public sealed class StartupProcessDisplayRow
	{
		public string Name { get; set; } = "";

		public int Id { get; set; }

		public string Priority { get; set; } = "";

		public long MemoryMb { get; set; }

		public string Publisher { get; set; } = "";

		public string Identity { get; set; } = "";

		/// <summary>
		/// Keeps the underlying process row next to the formatted columns, so code working on a
		/// selected row can reach the source data.
		/// </summary>
		public ProcessRow RawProcess { get; set; }

		public StartupProcessDisplayRow()
		{
		}
	}

	/// <summary>
	/// Only returns the handle it was given; it neither checks nor releases it, so the window
	/// behind it must outlive any use as an owner.
	/// </summary>
	private sealed class ShellOwnerWindow : System.Windows.Forms.IWin32Window
	{
		private IntPtr ownerHandle;

		public IntPtr Handle => ownerHandle;

		public ShellOwnerWindow(IntPtr handle)
		{
			ownerHandle = handle;
		}
	}

	public sealed class StartupDisplayRow
	{
		public string Name { get; init; } = "";

		public string Publisher { get; init; } = "";

		public string Command { get; init; } = "";

		public StartupIdentity Identity { get; init; }

		public string Registration { get; init; } = "";

		/// <summary>
		/// Defaults to true, so a row allows changes unless its creator sets this to false.
		/// </summary>
		public bool CanChange { get; init; } = true;

		public Image Icon { get; init; }

		public string Source { get; init; } = "HKCU Run (starszy wpis)";

		/// <summary>
		/// Always the same fixed text; nothing here measures startup impact.
		/// </summary>
		public string Impact => "Nie zmierzono";

		public StartupDisplayRow()
		{
		}
	}

	private sealed partial class SessionMonitorFixture : IDisposable
	{
		/// <summary>
		/// Keyed by kind and target, so every lookup of the same pair gets one shared instance.
		/// </summary>
		public readonly Dictionary<(string Kind, string Target), SessionMonitorTarget> Targets = new Dictionary<(string, string), SessionMonitorTarget>();

		public readonly List<(string Message, bool Error)> Feedback = new List<(string, bool)>();

		public readonly DetectedGame Game = new DetectedGame
		{
			ProcessId = 123,
			ProcessName = "fixture-game",
			DisplayName = "fixture game",
			StartTime = DateTime.SpecifyKind(new DateTime(638000000000000000L), DateTimeKind.Utc),
			CurrentPriority = ProcessPriorityClass.Normal
		};

		public readonly ProcessRow BackgroundProcess = new ProcessRow
		{
			Id = 124,
			StartedUtcTicks = 638000000000000001L,
			Name = "fixture-background"
		};

		public SessionMonitorFixture(string directory)
		{
			Store = new ChangeStore(directory);
			// The resolver sends each ChangeRecord to the same Get cache, so the manager and the
			// runtime act on the same target objects.
			Manager = new ChangeManager(Store, () => false, (ChangeRecord r) => Get(r.Kind, r.Target));
			Games = new DetectedGame[1] { Game };
			Background = () => new ProcessRow[1] { BackgroundProcess };
			Form = new MainForm(Manager);
			Form.ConfigureSilentChecks();
			// Both timers are stopped so that only the explicit Scan and Reconcile calls below
			// drive state.
			Form.sessionTimer.Stop();
			Form.timerPoll.Stop();
			Form.OperationFeedback = delegate(string message, bool error)
			{
				Feedback.Add((message, error));
			};
			// The lambda reads the Games field each time, so after UpdateGames swaps the array,
			// the next Scan sees the new games.
			Form.gameDetector = new UniversalGameDetector(() => Games);
			Form.gameDetector.Scan();
			Runtime = new WizardGameSessions(Manager, new WizardExecutionContext(directory)
			{
				Target = (string kind, string target) => Get(kind, target)
			})
			{
				// Calls through the Background field on every call instead of capturing its value,
				// so a later reassignment of the field takes effect.
				Background = () => Background()
			};
			Form.wizardGameSessions = Runtime;
			WizardSettings settings = new WizardSettings();
			WizardModuleSettings wizardModuleSettings = settings.Module("pro");
			wizardModuleSettings.Selected.UnionWith(new string[2] { "auto-games", "background-priority" });
			wizardModuleSettings.BackgroundProcesses.Add("fixture-background");
			wizardModuleSettings.Enabled = true;
			// The settings are saved before Configure and Reconcile, so the form's store and the
			// runtime see the same "pro" selection.
			Form.WizardStore.Save(settings);
			Runtime.Configure(wizardModuleSettings);
			Runtime.Reconcile(Games);
			// The two changes are owned by "pro" and "gamer", so restoring one owner must leave
			// the other's change in place.
			Manager.Apply(StaticTarget, "static applied", null, null, null, WizardProfileService.Owner("pro"));
			Manager.Apply(ForeignTarget, "foreign applied", null, null, null, WizardProfileService.Owner("gamer"));
		}

		public SessionMonitorTarget Get(string kind, string target)
		{
			SessionMonitorTarget value;
			if (!Targets.TryGetValue((kind, target), out value))
			{
				// The first lookup creates the target: kind "priority" starts with
				// Json.Encode(32), any other kind starts with "original".
				Targets[(kind, target)] = value = new SessionMonitorTarget(kind, target, string.Equals(kind, "priority", StringComparison.Ordinal) ? Json.Encode(32) : "original");
			}
			return value;
		}

		public void UpdateGames(params DetectedGame[] games)
		{
			Games = games;
			Form.gameDetector.Scan();
		}

		public void Dispose()
		{
			// OnWrite is cleared first so the restore writes below do not trigger any callbacks.
			foreach (SessionMonitorTarget value in Targets.Values)
			{
				value.OnWrite = null;
			}
			Runtime.Stop();
			// The "pro" profile changes are restored before the "gamer" ones, and the form is
			// disposed only after both.
			WizardProfileService.Restore(Manager, "pro");
			Manager.RestoreOwned(WizardProfileService.Owner("gamer"));
			Form.Dispose();
		}
	}

	private sealed class UiFixture : IChangeTarget
	{
		public string Value;

		public Action<string> OnWrite;

		public string Kind => "ui-test-fixture";

		public string Target { get; }

		public string Title => "UI test fixture " + Target;

		public bool RequiresAdmin => false;

		/// <summary>
		/// Never reports an end, so nothing treats this target as gone.
		/// </summary>
		public bool HasEnded => false;

		public UiFixture(string name, string value)
		{
			Target = name;
			Value = value;
		}

		public string Read()
		{
			return Value;
		}

		public void Write(string state)
		{
			Value = state;
			// The value is stored before the callback runs, so a callback that calls Read sees the
			// new state.
			OnWrite?.Invoke(state);
		}

		public bool Equivalent(string a, string b)
		{
			// This is ordinal equality, so values that differ only in case count as different.
			return a == b;
		}
	}

	private sealed class NavigationGroup
	{
		private readonly Func<bool> simpleView;

		public NavigationGroupHeader Header { get; }

		public List<NavigationButton> Items { get; } = new List<NavigationButton>();

		public NavigationGroup(NavigationGroupHeader header, Func<bool> simpleView)
		{
			Header = header;
			this.simpleView = simpleView;
		}

		public void ApplyVisibility()
		{
			bool simple = simpleView();
			Header.Visible = !simple;
			// Whole group stays shown in simple view or when the header is expanded; Collapsed (the
			// narrow sidebar, where the header is only a divider and cannot be opened) shows them
			// too, so only an unexpanded header in the full sidebar hides them.
			bool shown = simple || Header.Expanded || Header.Collapsed;
			foreach (NavigationButton item in Items)
			{
				// In simple view a button shows only if its Tag string is in SimpleViewPages. For
				// example, a tag missing from that set stays hidden even though the whole group is
				// shown.
				item.Visible = shown && (!simple || SimpleViewPages.Contains((string)item.Tag));
			}
		}
	}
}
