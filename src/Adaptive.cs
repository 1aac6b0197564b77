/*
 * Turns an item's base letter grade into an adjusted score from what the run already holds.
 * TryParseRoles and TryParseRule read text into ItemRoles, which lists what an item gives and
 * needs, and RoleRule, which says how much of a role is enough. Holdings adds up the run's totals
 * per role and the distinct kinds behind them. Rate multiplies the grade's anchor value by a copy
 * factor, a factor for the first give and one per need, then maps the product back to a letter and
 * keeps the factor that moved it most. BestOf then compares the Ratings, decaying each by copies
 * held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TierLens {
  /// <summary>
  /// What one item gives and what it needs, as read from its criteria. Gives are measured
  /// against what the run already holds of the same role; needs against what the run supplies.
  /// </summary>
  internal sealed class ItemRoles {
    /// <summary>
    /// Order matters: Rate weighs only the first entry here, so any later give never reaches the
    /// score.
    /// </summary>
    public readonly List<RoleGive> Gives = new List<RoleGive>();
    /// <summary>
    /// Every need multiplies into the score; their order only decides which phrase Track keeps on a
    /// tie, where the earlier one wins.
    /// </summary>
    public readonly List<RoleNeed> Needs = new List<RoleNeed>();
  }

  /// <summary>
  /// How much of a thing is enough. Without a limit a give counts in full; a cap stops paying
  /// past its value, and enough scales the give down once the holdings pass it.
  /// </summary>
  internal enum RoleLimit { Proportional, Cap, Enough, Uncapped }

  /// <summary>
  /// Filled by TryParseRule: Limit with Value for cap or enough, Base added to the run's holdings
  /// before any test, Distinct to count kinds instead of amounts, and Full as the holding at which
  /// a need counts as fully covered.
  /// </summary>
  internal sealed class RoleRule {
    public RoleLimit Limit;
    public float Value;
    public float Base;
    public bool Distinct;
    /// <summary>
    /// Three of a role covers a need fully unless a rule says otherwise; zero or less makes every
    /// need count as covered in Rate.
    /// </summary>
    public float Full = 3f;

    /// <summary>What a shape that declares nothing of its own gets asked.</summary>
    public static readonly RoleRule Default = new RoleRule();
  }

  /// <summary>
  /// What a save is toward as it stands: the sum of every giver of each kind, with the number
  /// of different items behind it. The sum is what `cap` reads; the count is what `distinct`
  /// reads.
  /// </summary>
  internal sealed class Holdings {
    /// <summary>
    /// Amounts add up even for the same kind, while the kind set ignores case and duplicates, so
    /// two copies of one kind give Amount 2 but Items 1. A null kind adds to the amount only.
    /// </summary>
    public void Add(string role, float amount, string kind) {
      float so_far;
      amounts.TryGetValue(role, out so_far);
      amounts[role] = so_far + amount;

      if (kind == null) return;
      HashSet<string> kinds;
      if (!kinds_by_role.TryGetValue(role, out kinds)) kinds_by_role[role] = kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      kinds.Add(kind);
    }

    /// <summary>
    /// Unknown roles read as zero instead of throwing, so a need on a role nothing gives scores as
    /// uncovered.
    /// </summary>
    public float Amount(string role) { float v; return amounts.TryGetValue(role, out v) ? v : 0f; }
    public int Items(string role) { HashSet<string> k; return kinds_by_role.TryGetValue(role, out k) ? k.Count : 0; }

    /// <summary>
    /// Both maps ignore case, matching TryParseRoles, which lowercases everything it reads.
    /// </summary>
    readonly Dictionary<string, float> amounts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, HashSet<string>> kinds_by_role = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Made by Rate, Static or None and compared by BestOf; Score is the adjusted value, and
  /// PickScore applies the Held and Step decay on top of it.
  /// </summary>
  internal struct Rating {
    /// <summary>What the item is worth by itself, with nothing else taken into account.</summary>
    public Grade Base;
    /// <summary>What it then plays as.</summary>
    public Grade Shown;
    /// <summary>Continuous score: 1 reads as D, 5 as S. Negative when there is no grade.</summary>
    public float Score;
    /// <summary>The condition that moved it hardest. Null when the shown grade is the base grade.</summary>
    public string Reason;
    /// <summary>Copies held when this was computed.</summary>
    public int Held;
    /// <summary>The rank this item was drawn at, used to break ties between equal scores.</summary>
    public int Rank;
    /// <summary>How steeply each copy already held decays the pick's score.</summary>
    public float Step;

    /// <summary>
    /// BestOf skips this value because its Shown grade is None.
    /// </summary>
    public static readonly Rating None = new Rating { Base = Grade.None, Shown = Grade.None, Score = -1f };

    /// <summary>The same letter at its anchor value, for a source that reads grades and knows
    /// of no game state to adjust by.</summary>
    public static Rating Static(Grade grade) => new Rating { Base = grade, Shown = grade, Score = Adaptive.Value(grade) };
  }

  internal static class Adaptive {
    /// <summary>
    /// At 0.15 each held copy adds 15% to the divisor: two copies turn a score of 4 into 4 / 1.3,
    /// about 3.08.
    /// </summary>
    public const float DefaultStackStep = 0.15f;
    /// <summary>
    /// A need multiplies by WantsMin plus WantsRange times its cover, 0.7 to 1.2; a scale by
    /// ScalesMin plus ScalesRange times cover, 0.4 to 1.4.
    /// </summary>
    const float WantsMin = 0.7f;
    const float WantsRange = 0.5f;
    const float ScalesMin = 0.4f;
    const float ScalesRange = 1f;
    /// <summary>
    /// The factor for a give another copy cannot add to, such as a once give already held.
    /// </summary>
    const float AlreadyHave = 0.2f;

    /// <summary>One pick's score is its item's score decayed by the copies already held.</summary>
    public static float PickScore(Rating rating) =>
      rating.Score / (1f + rating.Step * rating.Held);

    /// <summary>
    /// The highest-ranked item in a comparison (or the lowest), with score ties broken by base
    /// grade and then by rank. -1 for a comparison with fewer than two graded items.
    /// </summary>
    public static int BestOf(Rating[] ratings, bool lowest = false) {
      // A later item replaces the current pick only when it strictly wins, or strictly loses for
      // lowest, so on a full tie the first index seen stays. shown counts graded items, so a lone
      // graded item gets no mark.
      int best_index = -1;
      int shown = 0;
      for (int i = 0; i < ratings.Length; i++) {
        if (ratings[i].Shown == Grade.None) continue;
        shown++;
        // For lowest the arguments swap: item i takes over when the current pick is better than
        // it.
        if (best_index >= 0 && !(lowest ? Better(ratings[best_index], ratings[i])
                                        : Better(ratings[i], ratings[best_index]))) continue;
        best_index = i;
      }
      return shown < 2 ? -1 : best_index;
    }

    /// <summary>
    /// Compares decayed pick scores first, then base grade, then the lower Rank; the scores must be
    /// exactly equal to reach the tie breaks.
    /// </summary>
    static bool Better(Rating a, Rating b) {
      float score_a = PickScore(a);
      float score_b = PickScore(b);
      if (score_a != score_b) return score_a > score_b;
      if (a.Base != b.Base) return a.Base > b.Base;
      return a.Rank < b.Rank;
    }

    /// <summary>The anchor value of a grade; -1 when there is none.</summary>
    public static float Value(Grade grade) => grade == Grade.None ? -1f : (int)grade + 1;

    /// <summary>The letter a score reads as, each band centred on its grade's anchor value.</summary>
    public static Grade FromScore(float score) {
      // For example 3.6 reads as A and 3.49 as B. A negative score would read as D, which is why
      // Rate returns before this for no grade.
      if (score >= 4.5f) return Grade.S;
      if (score >= 3.5f) return Grade.A;
      if (score >= 2.5f) return Grade.B;
      if (score >= 1.5f) return Grade.C;
      return Grade.D;
    }

    /// <summary>
    /// What an item is worth once its adaptiveness is folded in, the adjusted letter and the
    /// condition that moved it furthest. Each criterion is a multiplier on the value.
    /// A need runs from 70% to 120% of the value as the run covers it; a scale runs from 40%
    /// to 140%. An item with no scales cannot rise more than one grade above its base.
    /// </summary>
    public static Rating Rate(Grade baseGrade, ItemRoles roles, Func<string, RoleRule> ruleOf,
                             Holdings held, int heldThis,
                             float copyValue = 1f, float stackStep = DefaultStackStep) {
      float base_value = Value(baseGrade);
      // No grade returns a score of -1, the same as Rating.None, before any role is looked at.
      if (baseGrade == Grade.None) return Rating.Static(baseGrade); // off the ladder already
      // A null roles means no gives and no needs, so only the copy factor and the one-grade
      // ceiling apply.
      if (roles == null) roles = new ItemRoles();

      float multiplier = 1f;
      string reason = null;
      float strongest = 0f;

      // A duplicate is worth a fraction of the first copy.
      if (heldThis > 0 && copyValue != 1f) {
        // For example copyValue 0.5 with a copy held halves the value, and Track ranks it by |ln
        // 0.5|, about 0.69.
        multiplier *= copyValue;
        Track(copyValue, string.Format(CultureInfo.InvariantCulture, "another copy adds {0:0}% of the first",
                                       copyValue * 100f), ref strongest, ref reason);
      }

      // Only the first give is weighed: by what the run already has of its role and by the
      // role's rule.
      if (roles.Gives.Count > 0) {
        RoleGive give = roles.Gives[0];
        // A once give counts as zero after the first copy; a zero or negative parsed amount lands
        // in the same branch.
        float give_amount = give.Once && heldThis > 0 ? 0f : give.Amount;
        // ruleOf must return a rule for every role, since its fields are read with no null check.
        RoleRule rule = ruleOf(give.Role);
        // Base counts as if the run already held that much of the role.
        float holding_amount = held.Amount(give.Role) + rule.Base;
        float strength = 1f;
        string phrase = null;

        if (give_amount <= 0f) {
          // Nothing new to get from another copy.
          strength = AlreadyHave;
          phrase = "you already have its " + give.Role;
        } else if (rule.Limit == RoleLimit.Cap) {
          // For example cap 5, holdings 4.5 and a give of 1 yield 0.5; holdings 3 yield 2, clamped
          // to 1; holdings at or past 5 yield 0, which zeroes the whole score.
          strength = Clamp01((rule.Value - holding_amount) / give_amount);
          phrase = string.Format(CultureInfo.InvariantCulture, "{0} {1:0} of {2:0} cap",
                                 give.Role, holding_amount, rule.Value);
        } else if (rule.Limit == RoleLimit.Enough) {
          // Distinct counts owned kinds instead of copies.
          float have = rule.Distinct ? held.Items(give.Role) + rule.Base : holding_amount;
          // For example enough 4 with 4 held and a give of 1: gain 5 passes 4, so strength is 4 /
          // 5 = 0.8; at a gain of 4 or less strength stays 1. TryParseRule keeps Value at 1 or
          // more.
          float gain = have + (rule.Distinct ? 1f : give_amount);
          if (gain > rule.Value) strength = rule.Value / gain;
          phrase = string.Format(CultureInfo.InvariantCulture, "{0} {1:0}, {2:0} is plenty",
                                 give.Role, have, rule.Value);
        }

        // Proportional and Uncapped leave strength at 1 with no phrase, so they change neither the
        // score nor the reason.
        multiplier *= strength;
        Track(strength, phrase, ref strongest, ref reason);
      }

      bool has_scales = false;

      foreach (RoleNeed need in roles.Needs) {
        RoleRule rule = ruleOf(need.Role);
        // A Distinct need counts owned kinds, same as the give above.
        float have = (rule.Distinct ? held.Items(need.Role) : held.Amount(need.Role)) + rule.Base;
        // For example Full 3 with 1 held gives cover 1/3: a want becomes about 0.87 and a scale
        // about 0.73; at 3 or more both reach their top, 1.2 and 1.4.
        float cover = rule.Full > 0f ? Clamp01(have / rule.Full) : 1f;
        float factor = need.Scales ? ScalesMin + ScalesRange * cover : WantsMin + WantsRange * cover;

        has_scales |= need.Scales;
        multiplier *= factor;
        // Every need has a phrase, so even a factor near 1 can become the reason if nothing moved
        // the score further.
        Track(factor, have <= 0f ? "no " + need.Role + " yet"
                      : cover >= 1f ? "plenty of " + need.Role
                      : string.Format(CultureInfo.InvariantCulture, "low {0}, {1:0} of {2:0}", need.Role, have, rule.Full),
              ref strongest, ref reason);
      }

      // For example a base value of 3 with a multiplier of 1.2 gives 3.6, which reads as A.
      float score = base_value * multiplier;

      // Without a scale an item rises at most one grade above its base.
      if (!has_scales) score = Math.Min(score, base_value + 1f);

      Grade shown = FromScore(score);
      return new Rating {
        Base   = baseGrade,
        Shown  = shown,
        Score  = score,
        Reason = shown == baseGrade ? null : reason,
        Held   = heldThis,
        Step   = stackStep,
      };
    }

    /// <summary>
    /// Keeps the condition that moved the item hardest either way, measured on a log scale.
    /// A condition without a phrase is never kept.
    /// </summary>
    static void Track(float factor, string why, ref float strongest, ref string reason) {
      // Distance from 1 on a log scale, so halving and doubling count alike, about 0.69 each; the
      // 0.01 floor keeps a zero factor at about 4.6 instead of infinity.
      float moved = Math.Abs((float)Math.Log(Math.Max(factor, 0.01f)));
      // A factor of exactly 1 moves 0 and never beats the starting strongest of 0; ties keep the
      // earlier reason.
      if (why == null || moved <= strongest) return;
      strongest = moved;
      reason = why;
    }

    static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    /// <summary>
    /// Parses comma-separated roles: "wants ROLE", "scales ROLE", or "ROLE[:KIND] [AMOUNT] [once]".
    /// </summary>
    public static bool TryParseRoles(string text, out ItemRoles roles) {
      // Fails on the first malformed entry; an empty string or a trailing comma gives an empty
      // entry, which fails too. Input is lowercased, so roles and kinds come out lowercase.
      roles = new ItemRoles();
      foreach (string entry in text.Split(',')) {
        string[] words = entry.Trim().ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;

        if (words[0] == "wants" || words[0] == "scales") {
          if (words.Length != 2) return false;
          roles.Needs.Add(new RoleNeed { Role = words[1], Scales = words[0] == "scales" });
          continue;
        }

        string[] parts = words[0].Split(':');
        // Rejects more than one colon, an empty role, and a colon with nothing after it.
        if (parts.Length > 2 || parts[0].Length == 0 || parts.Length == 2 && parts[1].Length == 0) return false;
        var give = new RoleGive { Role = parts[0], Kind = parts.Length == 2 ? parts[1] : null, Amount = 1f };
        int next = 1;
        float amount;
        // The amount is optional and defaults to 1; it must come before once, so "ROLE once 2"
        // fails the length check below.
        if (next < words.Length && float.TryParse(words[next], NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) {
          give.Amount = amount;
          next++;
        }
        if (next < words.Length && words[next] == "once") {
          give.Once = true;
          next++;
        }
        // Any word left over makes the entry malformed.
        if (next != words.Length) return false;
        roles.Gives.Add(give);
      }
      return true;
    }

    /// <summary>
    /// Parses a comma-separated rule: "uncapped", "distinct", "cap N", "enough N", "full N", "base N".
    /// </summary>
    public static bool TryParseRule(string text, out RoleRule rule) {
      // Starts from the defaults, a Proportional limit and Full 3, and applies entries left to
      // right, so a later cap or enough replaces an earlier one.
      rule = new RoleRule();
      foreach (string entry in text.Split(',')) {
        string[] words = entry.Trim().ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1 && words[0] == "uncapped") { rule.Limit = RoleLimit.Uncapped; continue; }
        if (words.Length == 1 && words[0] == "distinct") { rule.Distinct = true; continue; }

        float value;
        // The negated test also rejects NaN, which fails every comparison; an empty entry has no
        // words and fails here as well.
        if (words.Length != 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !(value >= 0f))
          return false;
        switch (words[0]) {
          case "cap": rule.Limit = RoleLimit.Cap; rule.Value = value; break;
          // Raised to at least 1, which keeps the strength division in Rate positive.
          case "enough": rule.Limit = RoleLimit.Enough; rule.Value = Math.Max(1f, value); break;
          // full 0 makes every need count as fully covered in Rate.
          case "full": rule.Full = value; break;
          case "base": rule.Base = value; break;
          default: return false;
        }
      }
      return true;
    }
  }
}
