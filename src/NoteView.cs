/*
 * Turns a Note's text into a title, a list of items and a preview line. If the first line is a
 * Release or Patch header, it is skipped and any text after " - " becomes the title; each
 * remaining non-blank line becomes one item, and bullets may be split into a key and a value.
 */
using System;
using System.Collections.Generic;

/// <summary>What is new, grouped, in plain words.</summary>
internal class NoteView {
    public string Title, Preview;
    public List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
    public NoteView(Note n) {
        string[] raw = (n.Text ?? "").Replace("\r\n", "\n").Split('\n');
        int i = 0;
        Title = "What's new";
        if (raw.Length > 0 && (raw[0].StartsWith("Release ", StringComparison.OrdinalIgnoreCase)
                               || raw[0].StartsWith("Patch ", StringComparison.OrdinalIgnoreCase)
                               || raw[0].IndexOf("Patch " + n.Version, StringComparison.OrdinalIgnoreCase) >= 0)) {
            i = 1;
            int dash = raw[0].IndexOf(" - ", StringComparison.Ordinal);
            // For "Patch 1.2 - bug fixes", dash is 9 and Title becomes "Bug fixes".
            if (dash > 0 && dash + 3 < raw[0].Length) Title = Cap(raw[0].Substring(dash + 3).Trim());
        }
        for (; i < raw.Length; i++) {
            string s = raw[i].Trim();
            if (s == "") continue;
            bool bullet = s.StartsWith("- ") || s.StartsWith("* ");
            if (bullet) s = s.Substring(2).Trim();
            string key = null;
            int colon = s.IndexOf(": ", StringComparison.Ordinal);
            // A bullet gets a key only when its ": " comes within 56 characters and the text
            // before it has no period, so sentences that merely contain a colon stay whole with a
            // null key.
            if (bullet && colon > 0 && colon <= 56 && s.Substring(0, colon).IndexOf('.') < 0) {
                key = s.Substring(0, colon);
                s = Cap(s.Substring(colon + 2));
            }
            Items.Add(new KeyValuePair<string, string>(key, s));
        }
        // Preview is the first item's key when it has one, otherwise its text, or empty when there
        // are no items.
        Preview = Items.Count > 0 ? (Items[0].Key ?? Items[0].Value) : "";
    }
    static string Cap(string s) { return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s; }
}
