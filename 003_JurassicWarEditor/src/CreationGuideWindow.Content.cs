using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

internal sealed partial class CreationGuideWindow
{
    /// <summary>
    /// Reads the creation's state and shows it: target list, progress, each step's state and the
    /// selected step's details and actions. Nothing is rebuilt while what is shown is unchanged, so
    /// the two-second poll does not reset focus or the open buttons.
    /// </summary>
    void RefreshGuideContent()
    {
        _state = _read(_definition) ?? CreationState.Empty("Checking the current files…");
        var steps = _definition.Steps;
        if (steps.Length == 0) return;
        int index = Math.Max(0, _steps.SelectedIndex);
        var done = steps.Select(step => _journal.Done(_definition, _state, step)).ToArray();
        string signature = string.Join("\n", _state.Target, _state.Revision, _state.Name, _state.Status, _state.Problem,
            _state.Selected, _state.TestRevision, _state.TestTarget, _state.Picture?.GetHashCode(), index, _journal.Error,
            string.Concat(done.Select(d => d ? '1' : '0')), string.Join(",", _state.Targets.Select(t => t.Key + "=" + t.Name)),
            string.Join(",", _state.Ready.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Key + "=" + r.Value)));
        if (signature == _signature) return;
        _signature = signature;

        _binding = true;
        try
        {
            _target.ItemsSource = _state.Targets;
            _target.SelectedItem = _state.Targets.FirstOrDefault(t => t.Key == _state.Selected);
            _target.IsEnabled = _state.Targets.Length > 0;
        }
        finally { _binding = false; }
        _subtitle.Text = _definition.Description + "  ·  " + _state.Name;

        int complete = done.Count(d => d);
        _progress.Value = complete;
        _progressText.Text = $"{complete} of {steps.Length} steps complete";
        for (int i = 0; i < steps.Length; i++)
            _states[i].Text = done[i] ? "Done" : steps[i].Evidence == CreationEvidence.Automatic ? "Detected automatically" : "To do";

        var step = steps[index];
        _eyebrow.Text = $"STEP {index + 1:00} OF {steps.Length:00}";
        _heading.Text = step.Title;
        _goal.Text = step.Goal;
        DrawPicture(_state);
        // A problem with the content or the progress file comes first: it blocks recording.
        _status.Text = _state.Problem.Length > 0 ? _state.Problem
            : _journal.Error.Length > 0 ? _journal.Error
            : (done[index] ? "This step is complete." : step.Evidence switch
            {
                CreationEvidence.Automatic => "The editor marks this step when it detects the result.",
                CreationEvidence.Check => "Run the check, repair what it reports, then record the passed check.",
                _ => "When you are satisfied, record your review. Any later edit reopens this step."
            }) + (_state.Status.Length > 0 ? "\n" + _state.Status : "");

        _instructions.Children.Clear();
        for (int i = 0; i < step.Instructions.Length; i++)
        {
            var line = Text($"{i + 1}. {step.Instructions[i]}", 13, "StudioText");
            line.TextWrapping = TextWrapping.Wrap;
            line.Margin = new Thickness(0, 0, 0, 8);
            _instructions.Children.Add(line);
        }

        _actions.Children.Clear();
        Button(_actions, step.ActionLabel, () => Open(step.Action), primary: !done[index]);
        if (step.Evidence == CreationEvidence.Automatic) return;
        if (!done[index])
            Button(_actions, step.Evidence == CreationEvidence.Check ? "Record passed check" : "Record my review", () => _ = RecordReviewAsync(step));
        else
            Button(_actions, "Reopen this step", () => { _journal.Clear(_definition, _state, step); _signature = ""; RefreshGuide(); });
    }
}
