/*
 * Builds masking rules once in the constructor and applies them in Clean. Rules come from the user
 * profile path, the login name, and the account, character and realm folder names under the game's
 * Account folder. Name drops short, all-digit and protected words before Add compiles a
 * case-insensitive regex. Rules are sorted longest pattern first, and Clean runs them in that
 * order.
 */
namespace LuaMechanic;

using System.Text.RegularExpressions;

/// <summary>
/// Masks the user's name, profile path and the game's account, realm and
/// character names in text.
/// </summary>
sealed class Cleaner
{
  const string SavedVarsFolder = "SavedVariables";

  private readonly List<(Regex Pattern, string Label)> _rules = [];
  private readonly HashSet<string> _protected = new(StringComparer.OrdinalIgnoreCase);

  public Cleaner(string? addOns)
  {
    // Addon names are camelCase in real life — protect those words too, and
    // the regexes get sorted longest-first so a whole name always beats its
    // parts.
    if (addOns != null && Directory.Exists(addOns))
      foreach (var dir in Directory.GetDirectories(addOns))
        foreach (var word in Regex.Split(Path.GetFileName(dir),
                   @"[^A-Za-z0-9]+|(?<=[a-z])(?=[A-Z])"))
          if (word.Length > 0) _protected.Add(word);

    foreach (var keep in Protected) _protected.Add(keep);

    var who = Environment.UserName;

    var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    if (profile.Length > 3)
      Add(Regex.Escape(profile).Replace("\\\\", @"[\\/]"), @"C:\Users\<you>", anchored: false);

    Name(who, "<you>");
    // A login like "jane.doe" also masks "jane" and "doe" separately.
    foreach (var part in who.Split('.', ' ', '_'))
      Name(part, "<you>");

    if (addOns != null)
    {
      var wtf = Game.WtfFolder(addOns);
      var account = wtf == null ? null : Path.Combine(wtf, "Account");
      if (account != null && Directory.Exists(account))
        foreach (var acct in Directory.GetDirectories(account))
        {
          Name(Path.GetFileName(acct), "<account>");
          foreach (var realmOrFolder in Directory.GetDirectories(acct))
          {
            var realm = Path.GetFileName(realmOrFolder);
            // A SavedVariables folder beside the realms is not a realm.
            if (realm.Equals(SavedVarsFolder, StringComparison.OrdinalIgnoreCase)) continue;

            foreach (var ch in Directory.GetDirectories(realmOrFolder))
            {
              var character = Path.GetFileName(ch);
              if (character.Equals(SavedVarsFolder, StringComparison.OrdinalIgnoreCase)) continue;
              Name(character, "<character>");
              // Name-Realm style names too.
              foreach (var part in character.Split('-', ' '))
                Name(part, "<character>");
            }
            if (realm.Length >= 4) Name(realm, "<realm>");
          }
        }
    }

    // Longest first, so a full "Name-Realm" is replaced before its shorter parts could split it.
    _rules.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
  }

  private void Name(string? name, string label)
  {
    if (name == null || name.Length < 3) return;
    if (_protected.Contains(name)) return;
    if (name.All(char.IsDigit)) return;
    Add(Regex.Escape(name), label, anchored: true);
  }

  private void Add(string pattern, string label, bool anchored)
  {
    // The lookarounds keep "Bob" from matching inside "Bobby" or "Bob_2".
    var word = anchored ? @"(?<![A-Za-z0-9_])" + pattern + @"(?![A-Za-z0-9_])" : pattern;
    _rules.Add((new Regex(word, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), label));
  }

  public string Clean(string? text)
  {
    if (string.IsNullOrEmpty(text)) return text ?? "";
    foreach (var (pattern, label) in _rules)
      text = pattern.Replace(text, label.Replace("$", "$$"));
    return text;
  }

  // Folder and game words that are never masked.
  static readonly string[] Protected =
    ["Interface", "AddOns", "Libs", "Blizzard", "World", "Warcraft"];
}
