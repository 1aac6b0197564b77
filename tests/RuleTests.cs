/*
 * Tests of the rules that need no host: the grade file parser, the role and rule parsers, the
 * adaptive rating, the best-pick choice and the grade letter parser.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Xunit;

// The host tests share the started plug-in and swap the console; nothing runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TierLens.Tests
{
    /// <summary>
    /// Checks the parsing and rating rules directly, with no host started: grade tables are built
    /// from lines of text, and warnings are caught from the console. Capture swaps Console.Out for
    /// a writer, which is why the assembly turns off parallel tests. Parse and Rate wrap the calls
    /// under test, so each test gives only its input and what it expects. The scores in these tests
    /// put S at 5, A at 4, B at 3 and C at 2, and a score between grades such as 1.5 or 2.7 is
    /// shown as the grade it rounds to.
    /// </summary>
    public class RuleTests
    {
        /// <summary>What the action logs: the log sources print to the console.</summary>
        internal static string Capture(Action action)
        {
            var old = Console.Out;
            var capture = new StringWriter();
            Console.SetOut(capture);
            // The console is put back in finally, so an action that throws does not leave later
            // output captured.
            try { action(); }
            finally { Console.SetOut(old); }
            return capture.ToString();
        }

        private static GradeTable Parse(string text, out string log)
        {
            GradeTable table = null;
            log = Capture(() => table = GradeTable.Parse(text.Split('\n'), "test", new ManualLogSource("TierLens")));
            return table;
        }

        [Fact]
        public void ParseSortsLinesBySection()
        {
            // Lines before any section belong to [General], and the later [General] Syringe = D
            // replaces the earlier A. [RulesX] is an ordinary grade section, and the spaced [
            // Rules:RailgunnerBody ] still counts as Railgunner's rules.
            var table = Parse("Syringe = A\n[CommandoBody]\nSyringe = s\n[Rules]\ncrit = cap 100\n[ Rules:RailgunnerBody ]\ncrit = uncapped\n" +
                              "[RulesX]\nBear = B\n[Roles]\nCritGlasses = crit 10\n[Copies]\nChainLightning = 0.35\n[Stacking]\nLunarDagger = 0\n" +
                              "[General]\nBear = -\nCrowbar = C\nSyringe = D", out string log);
            Assert.Equal("", log);
            // Section and item names match in any case, and the lower-case grade s reads as S.
            Assert.True(table.TryGet("general", "syringe", out Grade grade));
            Assert.Equal(Grade.D, grade);
            Assert.True(table.TryGet("CommandoBody", "Syringe", out grade));
            Assert.Equal(Grade.S, grade);
            Assert.True(table.TryGet("RulesX", "Bear", out grade));
            Assert.Equal(Grade.B, grade);
            Assert.True(table.TryGet("General", "Bear", out grade));
            Assert.Equal(Grade.None, grade);
            Assert.False(table.TryGet("General", "Behemoth", out _));
            // A repeated name keeps its first position; only [General] is ranked.
            Assert.Equal(0, table.RankOf("Syringe"));
            // Syringe took 0 and Bear took 1 even though its grade is -, so Crowbar is 2; a name
            // never listed ranks int.MaxValue, after all others.
            Assert.Equal(2, table.RankOf("Crowbar"));
            Assert.Equal(int.MaxValue, table.RankOf("Behemoth"));
            // A null survivor reads the plain [Rules] section.
            Assert.True(table.TryGetRule(null, "crit", out RoleRule rule));
            Assert.Equal(RoleLimit.Cap, rule.Limit);
            Assert.Equal(100f, rule.Value);
            Assert.True(table.TryGetRule("RailgunnerBody", "crit", out rule));
            Assert.Equal(RoleLimit.Uncapped, rule.Limit);
            Assert.True(table.TryGetRoles("CritGlasses", out ItemRoles roles));
            Assert.Equal(10f, roles.Gives[0].Amount);
            Assert.True(table.TryGetCopyValue("ChainLightning", out float copy));
            Assert.Equal(0.35f, copy);
            Assert.True(table.TryGetStackStep("LunarDagger", out float step));
            Assert.Equal(0f, step);
        }

        [Fact]
        public void ParseWarnsOfEachBadLineByNumberAndKeepsTheRest()
        {
            var table = Parse("# grades\nSyringe = Q\n= A\nBear = A\n[Roles]\nCrowbar = wants\n[Copies]\nX = 3\n[Stacking]\nY = eleven\n" +
                              "[Rules]\ncrit = cap\nNothing", out string log);
            // Each bad line is counted from 1: Syringe = Q, = A, Crowbar = wants, X = 3, Y =
            // eleven, crit = cap and Nothing. The # comment raises nothing.
            foreach (int line in new[] { 2, 3, 6, 8, 10, 12, 13 }) Assert.Contains("test line " + line + ":", log);
            // Exactly seven lines are logged: one warning for each bad line and nothing else.
            Assert.Equal(7, log.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.True(table.TryGet("General", "Bear", out _));
            // A line with a bad grade is dropped, not stored as None.
            Assert.False(table.TryGet("General", "Syringe", out _));
        }

        [Fact]
        public void TryParseRolesReadsGivesAndNeeds()
        {
            // Role and kind are lower-cased and once marks a give; wants is a need that does not
            // scale, and scales is one that does.
            Assert.True(Adaptive.TryParseRoles("Debuff:Burn 2.5 once, wants crit, scales Speed", out ItemRoles roles));
            var give = Assert.Single(roles.Gives);
            Assert.Equal(("debuff", "burn", 2.5f, true), (give.Role, give.Kind, give.Amount, give.Once));
            Assert.Equal(("crit", false), (roles.Needs[0].Role, roles.Needs[0].Scales));
            Assert.Equal(("speed", true), (roles.Needs[1].Role, roles.Needs[1].Scales));
            // A bare role gives 1, with no kind and no once.
            Assert.True(Adaptive.TryParseRoles("jumps", out roles));
            Assert.Equal((1f, null, false), (roles.Gives[0].Amount, roles.Gives[0].Kind, roles.Gives[0].Once));
        }

        /// <summary>
        /// Rejected: empty text, a trailing comma, wants without a role, scales with two words, two
        /// colons, an empty role or kind, and once placed before the amount.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("crit 10,")]
        [InlineData("wants")]
        [InlineData("scales crit speed")]
        [InlineData("a:b:c")]
        [InlineData(":burn")]
        [InlineData("debuff:")]
        [InlineData("crit once 2")]
        public void TryParseRolesRejectsMalformedEntries(string text)
        {
            Assert.False(Adaptive.TryParseRoles(text, out _));
        }

        [Fact]
        public void TryParseRuleAppliesEntriesInOrder()
        {
            // Entries apply left to right: uncapped replaces cap's limit, but the 5 stays as
            // Value.
            Assert.True(Adaptive.TryParseRule("cap 5, full 4, base 2, distinct, uncapped", out RoleRule rule));
            Assert.Equal((RoleLimit.Uncapped, 5f, 4f, 2f, true), (rule.Limit, rule.Value, rule.Full, rule.Base, rule.Distinct));
            // Keywords match in any case, and enough 0.5 comes out as a value of 1.
            Assert.True(Adaptive.TryParseRule("ENOUGH 0.5", out rule));
            Assert.Equal((RoleLimit.Enough, 1f), (rule.Limit, rule.Value));
            // base alone leaves the limit Proportional, with Full at 3.
            Assert.True(Adaptive.TryParseRule("base 1", out rule));
            Assert.Equal((RoleLimit.Proportional, 3f), (rule.Limit, rule.Full));
        }

        /// <summary>
        /// Rejected: empty text, cap with no number or with a word, negative or NaN values, an
        /// unknown keyword, two numbers, and a trailing comma.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("cap")]
        [InlineData("cap x")]
        [InlineData("cap -1")]
        [InlineData("cap NaN")]
        [InlineData("speed 3")]
        [InlineData("cap 1 2")]
        [InlineData("cap 5,")]
        public void TryParseRuleRejectsMalformedEntries(string text)
        {
            Assert.False(Adaptive.TryParseRule(text, out _));
        }

        /// <summary>
        /// Both texts must parse, and the one rule is returned for every role the rating asks
        /// about.
        /// </summary>
        private static Rating Rate(Grade grade, string roles, string rule, Holdings held, int heldThis = 0, float copyValue = 1f)
        {
            Assert.True(Adaptive.TryParseRoles(roles, out ItemRoles parsed));
            Assert.True(Adaptive.TryParseRule(rule, out RoleRule parsedRule));
            return Adaptive.Rate(grade, parsed, _ => parsedRule, held, heldThis, copyValue);
        }

        /// <summary>
        /// With no kinds, one entry with a null kind is added; otherwise each kind adds the amount
        /// again, so three burns make debuff 3 over a single kind.
        /// </summary>
        private static Holdings Holding(string role, float amount, params string[] kinds)
        {
            var held = new Holdings();
            if (kinds.Length == 0) held.Add(role, amount, null);
            foreach (var kind in kinds) held.Add(role, amount, kind);
            return held;
        }

        [Fact]
        public void RateScalesTheGradeByCopiesGivesAndNeeds()
        {
            var none = new Holdings();
            // Copy value, only once a copy is held.
            var copy = Adaptive.Rate(Grade.A, null, _ => RoleRule.Default, none, 1, 0.5f);
            // A's score of 4 times the copy value 0.5 is 2, which shows as C.
            Assert.Equal((Grade.C, 2f, "another copy adds 50% of the first"), (copy.Shown, copy.Score, copy.Reason));
            Assert.Equal(Grade.A, Adaptive.Rate(Grade.A, null, _ => RoleRule.Default, none, 0, 0.5f).Shown);
            // A once give adds nothing past the first copy.
            var once = Rate(Grade.A, "jumps once", "base 0", none, 1);
            // With one copy already held, the once give counts for nothing and A falls to D.
            Assert.Equal((Grade.D, "you already have its jumps"), (once.Shown, once.Reason));
            // A cap pays only for what is left under it.
            var cap = Rate(Grade.B, "crit 10", "cap 100", Holding("crit", 95f));
            // 5 of the 10 crit fits under the cap: B's 3 times 0.5 is 1.5, which shows as C. With
            // 100 held nothing is left, and the score is 0.
            Assert.Equal((Grade.C, 1.5f, "crit 95 of 100 cap"), (cap.Shown, cap.Score, cap.Reason));
            Assert.Equal(0f, Rate(Grade.B, "crit 10", "cap 100", Holding("crit", 100f)).Score);
            // Enough counts amounts, or with distinct the different kinds.
            var burns = Holding("debuff", 1f, "burn", "burn", "burn");
            // Three burns make debuff 3, past enough 2, so A drops to C. Counted by distinct kinds
            // there is only one, below 2, so A keeps its full 4.
            var enough = Rate(Grade.A, "debuff:bleed", "enough 2", burns);
            Assert.Equal((Grade.C, "debuff 3, 2 is plenty"), (enough.Shown, enough.Reason));
            var distinct = Rate(Grade.A, "debuff:bleed", "enough 2, distinct", burns);
            Assert.Equal((Grade.A, 4f, null), (distinct.Shown, distinct.Score, distinct.Reason));
        }

        [Fact]
        public void RateWeighsNeedsWithAOneGradeCeilingWithoutAScale()
        {
            var none = new Holdings();
            var plenty = Holding("crit", 3f);
            // An unmet want takes A one grade down, to B.
            var wants = Rate(Grade.A, "wants crit", "base 0", none);
            Assert.Equal((Grade.B, "no crit yet"), (wants.Shown, wants.Reason));
            // Three crit against full 6: B's 3 times 0.9 is 2.7, which still shows as B.
            var scales = Rate(Grade.B, "scales crit", "full 6", plenty);
            Assert.Equal((Grade.B, null), (scales.Shown, scales.Reason));
            Assert.Equal(2.7f, scales.Score, 4);
            // A scale with nothing held and base 0 takes B down two grades, to D.
            Assert.Equal(Grade.D, Rate(Grade.B, "scales crit", "base 0", none).Shown);
            // Three covered wants would make B an S; without a scale it stops one grade up.
            var capped = Rate(Grade.B, "wants crit, wants crit, wants crit", "base 0", plenty);
            Assert.Equal((Grade.A, 4f, "plenty of crit"), (capped.Shown, capped.Score, capped.Reason));
            // With a scale there is no ceiling: 3 × 1.4 × 1.2 = 5.04, which reaches S.
            var scaled = Rate(Grade.B, "scales crit, wants crit", "base 0", plenty);
            Assert.Equal(Grade.S, scaled.Shown);
            Assert.Equal(3f * 1.4f * 1.2f, scaled.Score, 4);
        }

        [Fact]
        public void BestOfBreaksTiesAndNeedsTwoGradedItems()
        {
            var a = Rating.Static(Grade.A);
            var first = new Rating { Base = Grade.A, Shown = Grade.A, Score = 4f, Rank = 5 };
            var better = new Rating { Base = Grade.A, Shown = Grade.A, Score = 4f, Rank = 2 };
            var b = Rating.Static(Grade.B);
            // With equal scores and grades, the lower Rank (2) wins at index 1; when all are equal
            // the first index is kept; lowest picks the B at index 2.
            Assert.Equal(1, Adaptive.BestOf(new[] { first, better, b }));
            Assert.Equal(0, Adaptive.BestOf(new[] { first, first }));
            Assert.Equal(2, Adaptive.BestOf(new[] { first, better, b }, lowest: true));
            // Base grade breaks a tie in score: an S decayed by held copies down to A's score.
            var heldS = new Rating { Base = Grade.S, Shown = Grade.S, Score = 5f, Held = 1, Step = 0.25f };
            Assert.Equal(1, Adaptive.BestOf(new[] { a, heldS }));
            // With fewer than two graded ratings there is no best, and -1 is returned.
            Assert.Equal(-1, Adaptive.BestOf(new[] { a, Rating.None }));
            Assert.Equal(-1, Adaptive.BestOf(new Rating[0]));
        }

        [Theory]
        [InlineData(" s ", "S", true)]
        [InlineData("d", "D", true)]
        [InlineData(" - ", "None", true)]
        [InlineData("E", "None", false)]
        public void GradeStyleParsesLettersAndDash(string text, string expected, bool ok)
        {
            // Text is trimmed and read in any case. - is a valid no-grade, while an unknown letter
            // fails and leaves None.
            Assert.Equal(ok, GradeStyle.TryParse(text, out Grade grade));
            Assert.Equal(expected, grade.ToString());
        }
    }
}
