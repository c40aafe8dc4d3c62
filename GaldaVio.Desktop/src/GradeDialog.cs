/*
 * Modal form that adds a grade or edits an existing one passed in as a summary. The constructor
 * fills the fields from the existing grade or from defaults, builds subject suggestions from the
 * store and wires the 1 to 5 grade buttons to a shared field. Save validates the input, skips
 * unchanged edits, then writes through the store and closes with true. Errors appear in the inline
 * feedback text and leave the window open.
 */
using System.Globalization;

using Avalonia.Controls;
using Avalonia.Layout;

using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;

namespace GaldaVio.Desktop;

internal sealed class GradeDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly GradeSummary? existing;
    private readonly DateField date;
    private readonly TextBox subject = Ui.Input();
    private readonly TextBox comment = Ui.Input();
    private readonly TextBlock gradeLabel = new();
    private readonly TextBlock error = Ui.Feedback("AppNegative");
    /// <summary>
    /// The chosen grade, from 1 to 5. It starts at the existing value, or at 5 for a new grade.
    /// </summary>
    private int grade;

    internal GradeDialog(GaldaVioStore store, GradeSummary? existing = null)
    {
        this.store = store;
        this.existing = existing;
        grade = existing?.Value ?? 5;
        // A new grade defaults to today's local date.
        var gradeDate = existing?.Date ?? DateOnly.FromDateTime(DateTime.Now);
        date = new DateField(Ui.Date(gradeDate), "DateLabel", true);
        subject.Text = existing?.Subject ?? "";
        comment.Text = existing?.Comment ?? "";
        gradeLabel.Text = Localization.Format("GradeLabel", grade);
        Title = Localization.Get(existing is null ? "AddGrade" : "EditGrade");
        Width = 460;
        Height = 500;
        MinWidth = 460;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new StackPanel { Margin = new(24), Spacing = 9 };
        form.Children.Add(new TextBlock { Text = Localization.Get("DateLabel") });
        form.Children.Add(date.View);

        form.Children.Add(new TextBlock { Text = Localization.Get("SubjectLabel") });
        form.Children.Add(subject);

        var choices = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        form.Children.Add(new ScrollViewer { Content = choices, MaxHeight = 95 });

        // Rebuilds the subject buttons. New grades list the subjects for the school year of the
        // entered date, while edits list all subjects; clicking a button copies its name into the
        // subject box. Read failures are logged and shown in the error text instead of being
        // thrown.
        void UpdateSuggestions()
        {
            choices.Children.Clear();
            try
            {
                IReadOnlyList<string> subjects;
                if (existing is null)
                {
                    // An unreadable or empty date leaves the list empty until the date text
                    // changes.
                    if (this.date.Read(out var current) != DateFieldRead.Valid || current is not { } value)
                        return;
                    subjects = store.GetSubjectsForSchoolYear(value);
                }
                else
                {
                    subjects = store.GetSubjects();
                }

                foreach (var name in subjects)
                    choices.Children.Add(Ui.Button(name, () => this.subject.Text = name));
            }
            catch (Exception exception)
            {
                TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=read_grade_subjects");
                this.error.Text = Localization.Get("RefreshError");
            }
        }
        UpdateSuggestions();
        // Only new grades refresh on date edits, because editing uses the full subject list.
        if (existing is null) date.TextChanged += UpdateSuggestions;

        form.Children.Add(gradeLabel);
        var grades = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        for (var value = 1; value <= 5; value++)
        {
            // A copy per iteration is needed. The for variable is shared across iterations, so
            // capturing it directly would make every button set 6 once the loop ends.
            var selected = value;
            var button = Ui.Button(value.ToString(CultureInfo.InvariantCulture), () =>
            {
                this.grade = selected;
                gradeLabel.Text = Localization.Format("GradeLabel", selected);
            });
            button.MinWidth = 48;
            button.MinHeight = 36;
            button.VerticalAlignment = VerticalAlignment.Center;
            grades.Children.Add(button);
        }
        form.Children.Add(grades);
        form.Children.Add(new TextBlock { Text = Localization.Get("CommentLabel") });
        form.Children.Add(comment);
        form.Children.Add(error);
        var save = Ui.DialogButton(Localization.Get("Save"), Save, primary: true);
        var cancel = Ui.DialogButton(Localization.Get("Cancel"), () => Close(false));
        cancel.IsCancel = true;
        form.Children.Add(Ui.DialogFooter(cancel, save));
        Content = new ScrollViewer { Content = form };
        Ui.TrackActivity(this, store.Parent);
        Opened += (_, _) => subject.Focus();
    }

    private void Save()
    {
        // The date must read as valid and non-null.
        if (date.Read(out var read) != DateFieldRead.Valid || read is not { } gradeDate)
        {
            error.Text = Localization.Get("InvalidDate");
            return;
        }

        var gradeSubject = subject.Text?.Trim();
        if (string.IsNullOrWhiteSpace(gradeSubject))
        {
            error.Text = Localization.Get("SubjectRequired");
            return;
        }

        var note = comment.Text;
        // A blank comment becomes null, so the unchanged check below matches an existing null
        // comment.
        var gradeComment = string.IsNullOrWhiteSpace(note) ? null : note;
        // An edit with no changes closes as saved without touching the store.
        if (existing is not null && existing.Date == gradeDate && existing.Subject == gradeSubject
            && existing.Value == grade && existing.Comment == gradeComment)
        {
            Close(true);
            return;
        }

        try
        {
            // A new grade fails when AddManualGrade returns 0, and an edit fails when
            // TryEditManualGrade returns false. Both cases show GradeNotEditable.
            if (!(existing is null
                ? store.AddManualGrade(gradeDate, gradeSubject, grade, DateTimeOffset.Now, gradeComment) != 0
                : store.TryEditManualGrade(existing.Id, gradeDate, gradeSubject, grade, DateTimeOffset.Now, gradeComment)))
            {
                error.Text = Localization.Get("GradeNotEditable");
                return;
            }

            Close(true);
        }
        catch (UnauthorizedAccessException)
        {
            // This error is shown as ParentLocked and, unlike other failures, is not logged.
            error.Text = Localization.Get("ParentLocked");
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=save_grade");
            error.Text = Localization.Get("SaveGradeError");
        }
    }
}
