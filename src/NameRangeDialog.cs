/*
 * Shows a modal dialog for picking two contacts as the inclusive ends of a name range. Each
 * incoming entry becomes an Endpoint that carries its key, its name and a display string; both
 * editable pickers list these Endpoints. The pickers start on the contacts whose keys were passed
 * in. When the user confirms, whatever text each picker holds is resolved back to an Endpoint. If
 * both resolve, their keys are stored in FirstKey and LastKey and the dialog closes with OK;
 * otherwise the help label turns into a red error and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal sealed class NameRangeDialog : Form
{
	private readonly ComboBox first = Picker("First contact");
	private readonly ComboBox last = Picker("Last contact");
	private readonly Label help = DesktopTheme.Label("Type a name or choose a contact. Both endpoints are included.", DesktopTheme.Small, DesktopTheme.Muted);
	/// <summary>
	/// One Endpoint per entry, in input order; both pickers share this array, so an index means the
	/// same contact in either.
	/// </summary>
	private readonly Endpoint[] endpoints;

	internal string FirstKey { get; private set; }
	internal string LastKey { get; private set; }

	internal NameRangeDialog(ContactReview[] entries, string firstKey, string lastKey)
	{
		// Positions are 1-based, so the third entry is shown with position 3. The position makes
		// duplicate names distinguishable.
		endpoints = entries.Select((entry, index) => new Endpoint(entry, index + 1)).ToArray();
		Text = "Select a name range";
		StartPosition = FormStartPosition.CenterParent;
		Font = DesktopTheme.Body;
		BackColor = DesktopTheme.Surface;
		ClientSize = new Size(570, 224);
		MinimumSize = new Size(510, 255);
		ShowInTaskbar = false;
		MaximizeBox = MinimizeBox = false;

		var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 4, ColumnCount = 2 };
		panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 109));
		panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
		panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
		panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		panel.Controls.Add(DesktopTheme.Label("First contact", DesktopTheme.Strong, DesktopTheme.Ink), 0, 0);
		panel.Controls.Add(DesktopTheme.Label("Last contact", DesktopTheme.Strong, DesktopTheme.Ink), 0, 1);
		panel.Controls.Add(first, 1, 0);
		panel.Controls.Add(last, 1, 1);
		panel.Controls.Add(help, 0, 2);
		panel.SetColumnSpan(help, 2);
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
		var use = DesktopTheme.Button("Use range", true, null);
		var cancel = DesktopTheme.Button("Cancel", false, null);
		cancel.DialogResult = DialogResult.Cancel;
		buttons.Controls.Add(use);
		buttons.Controls.Add(cancel);
		panel.Controls.Add(buttons, 0, 3);
		panel.SetColumnSpan(buttons, 2);
		Controls.Add(panel);
		CancelButton = cancel;
		AcceptButton = use;

		first.Items.AddRange(endpoints);
		last.Items.AddRange(endpoints);
		// FindIndex gives -1 for an unknown or null key, and Math.Max turns that into 0, selecting
		// the first contact.
		first.SelectedIndex = Math.Max(0, Array.FindIndex(endpoints, entry => entry.Key == firstKey));
		int selected = Array.FindIndex(endpoints, entry => entry.Key == lastKey);
		// An unknown last key falls back to the final entry; with five entries that is index 4.
		last.SelectedIndex = selected >= 0 ? selected : endpoints.Length - 1;
		// The button has no DialogResult of its own, so the form stays open on a failed resolve;
		// as AcceptButton it also runs when Enter is pressed.
		use.Click += delegate
		{
			// Text is read instead of SelectedItem, so typed or partly autocompleted input is
			// resolved as well.
			var start = Resolve(first.Text);
			var end = Resolve(last.Text);
			if (start == null || end == null)
			{
				help.Text = "Choose both contacts from the suggestions. Use the position to distinguish duplicate names.";
				help.ForeColor = DesktopTheme.Red;
				return;
			}
			FirstKey = start.Key;
			LastKey = end.Key;
			DialogResult = DialogResult.OK;
		};
	}

	/// <summary>
	/// First looks for an entry whose full display string equals the trimmed input, ignoring case.
	/// Failing that, it accepts a bare name only if exactly one entry has it. Take(2) is enough to
	/// detect ambiguity: with two contacts named "Ana", typing "ana" gives null, and the user has
	/// to choose the entry that includes a position.
	/// </summary>
	private Endpoint Resolve(string value)
	{
		var exact = endpoints.FirstOrDefault(entry => string.Equals(entry.ToString(), value.Trim(), StringComparison.CurrentCultureIgnoreCase));
		if (exact != null) return exact;
		var matches = endpoints.Where(entry => string.Equals(entry.Name, value.Trim(), StringComparison.CurrentCultureIgnoreCase)).Take(2).ToArray();
		return matches.Length == 1 ? matches[0] : null;
	}

	/// <summary>
	/// DropDown style allows free typing, and ListItems autocomplete suggests from each item's
	/// ToString, which is the Endpoint display string.
	/// </summary>
	private static ComboBox Picker(string name)
	{
		return new ComboBox
		{
			AccessibleName = name,
			Dock = DockStyle.Fill,
			DropDownStyle = ComboBoxStyle.DropDown,
			AutoCompleteMode = AutoCompleteMode.SuggestAppend,
			AutoCompleteSource = AutoCompleteSource.ListItems,
			Margin = new Padding(0, 6, 0, 0),
		};
	}

	private sealed class Endpoint
	{
		internal readonly string Key;
		internal readonly string Name;
		private readonly string display;

		internal Endpoint(ContactReview entry, int position)
		{
			Key = entry.Key;
			Name = entry.Contact.Name;
			// The display is name, position and, only when HasConnectionDate is set, the date as
			// day, abbreviated month and four-digit year in the current culture. Resolve compares
			// against this exact string.
			display = Name + "  ·  " + position + (entry.HasConnectionDate ? "  ·  " + entry.ConnectedDate.ToString("d MMM yyyy") : "");
		}

		public override string ToString()
		{
			return display;
		}
	}
}
