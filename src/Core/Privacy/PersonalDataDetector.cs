using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelbeNor.Core.Privacy;

/// <summary>
/// What an <see cref="PersonalDataMatch"/> covers. Carried per match so the redaction layer can
/// pick an appropriate style (e.g. cards vs. plain text) without re-running the regexes.
/// </summary>
/// <remarks>
/// Declaration order is also the overlap-resolution priority (see <see cref="PersonalDataDetector"/>'s merge step).
/// </remarks>
internal enum PersonalDataKind
{
    /// <summary>An email address — the highest-confidence signal and the most destructive to drop.</summary>
    Email,

    /// <summary>A bank IBAN.</summary>
    Iban,

    /// <summary>A payment-card number (13–19 digits, Luhn-validated).</summary>
    Card,

    /// <summary>A US SSN, Canadian SIN, or similar government/tax id.</summary>
    NationalId,

    /// <summary>A phone number — North-American or international.</summary>
    Phone,

    /// <summary>A dotted-quad IPv4 address (a strong support-ticket fingerprint).</summary>
    Ipv4,

    /// <summary>A bare run of account/order/reference digits (<see cref="PersonalDataDetector.DefaultMinAccountDigits"/> or more).</summary>
    Account,
}

/// <summary>
/// A half-open character range (<c>[Start, Start + Length)</c>) flagged as personal data within a
/// piece of text, together with what kind of data it is. Offsets are UTF-16 code-unit indices into the
/// exact string handed to <see cref="PersonalDataDetector.Detect(string, int)"/>.
/// </summary>
internal readonly record struct PersonalDataMatch(PersonalDataKind Kind, int Start, int Length)
{
    /// <summary>One past the last character of the match (<c>Start + Length</c>).</summary>
    public int End => Start + Length;
}

/// <summary>
/// An axis-aligned rectangle on a captured frame, in that frame's pixel coordinates (origin at the
/// top-left). <see cref="Right"/> and <see cref="Bottom"/> are exclusive: <c>X + W</c> and <c>Y + H</c>.
/// </summary>
internal readonly record struct PiiRect(double X, double Y, double W, double H)
{
    /// <summary>The exclusive right edge (<c>X + W</c>).</summary>
    public double Right => X + W;

    /// <summary>The exclusive bottom edge (<c>Y + H</c>).</summary>
    public double Bottom => Y + H;

    /// <summary>The smallest rectangle that contains both this one and <paramref name="o"/>.</summary>
    public PiiRect Union(PiiRect o)
    {
        // For example, (0, 0, 10, 5) ∪ (20, 2, 5, 5) gives (0, 0, 25, 7).
        var x = Math.Min(X, o.X);
        var y = Math.Min(Y, o.Y);
        return new PiiRect(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }
}

/// <summary>
/// One OCR'd word: its recognized <see cref="Text"/> and the <see cref="Box"/> it occupies on the captured
/// frame. The platform layer groups these into lines and hands them to
/// <see cref="PersonalDataDetector.DetectBoxes"/>.
/// </summary>
internal readonly record struct PiiWord(string Text, PiiRect Box);

/// <summary>
/// A flagged region on a captured frame: the rectangle to redact and what it holds. The redaction layer
/// draws these; pick a <see cref="Kind"/> per match so cards are
/// masked differently than free text.
/// </summary>
internal readonly record struct PersonalDataBox(PersonalDataKind Kind, PiiRect Box);

/// <summary>
/// Pure text-level PII detection. Given plain text (in particular, the words a screen-capture OCR
/// produced), <see cref="Detect(string, int)"/> returns the character ranges that look like personal
/// data: emails, IBANs, Luhn-validated card numbers, SSN/SIN, phone numbers, IPv4 addresses, and
/// account/order/reference digit runs.
/// <para>
/// It is the deterministic core of the tool's job — finding the PII — kept free of any Vision / capture
/// dependency so it can be unit-tested against strings directly, with no OS APIs involved.
/// </para>
/// <para>
/// Minimum account-run length defaults to <see cref="DefaultMinAccountDigits"/>; callers may tune per request.
/// </para>
/// <para>
/// Every regex carries a match timeout. When a pass times out, it and the passes after it
/// contribute no matches; whatever was already found is still merged and returned, so
/// <see cref="Detect(string, int)"/> never fails the capture pipeline.
/// </para>
/// </summary>
internal static class PersonalDataDetector
{
    /// <summary>
    /// There is no IgnoreCase here, so letter classes spell out each case and IBAN letters must be
    /// uppercase to match.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.CultureInvariant;

    // MatchTimeout caps a pathological backtracking blow-up.
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    private static readonly Regex EmailRx = new(
        "[A-Za-z0-9._%+\\-]+@[A-Za-z0-9\\-]+(?:\\.[A-Za-z0-9\\-]+)*\\.[A-Za-z]{2,}",
        Opts, MatchTimeout);
    // IBAN is 2 letters + 2 digits + up to 30 alnum, and it is conventionally printed in groups
    // of four separated by spaces — so for a screen capture the match has to allow the spaces
    // (else only the leading "GB" is seen, and the account number right after it is left exposed).
    private static readonly Regex IbanRx = new(
        "\\b[A-Z]{2}[0-9]{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\\b", Opts, MatchTimeout);

    // A card number, needing a light separator-only guard rather than a \b word boundary — a \b guard
    // rejects a grouped number that an earlier pass has already tagged with a [EMAIL]/[IBAN] token char,
    // since a letter-digit seam then no longer sits between two word characters. Two shapes, both run
    // through the same gate (IsValidCard): a 13–19-digit run, or the conventional
    // four-4-4(-4)/4-6(-5) groups — covers Amex (15) and VISA, which a flat 13–19 run alone would miss.
    // A 16-digit account number shaped exactly as VISA is a genuine, unavoidable false positive; it is
    // still redacted, which a capture fails safe toward.
    private static readonly Regex CardRx = new(
        "(?<![0-9A-Za-z.,])"                                                  // not inside a longer digit run
      + "(?:[0-9]{13,19}"                                                     // 13–19 digits
      + "|[0-9]{4}([ \\-])[0-9]{4}\\1[0-9]{4}\\1[0-9]{1,7}"                   // — or — 4-4-4 + ≤7 groups
      + "|[0-9]{4}([ \\-])[0-9]{6}\\2[0-9]{4,5})"                            // — or — 4-6 + 4-or-5 (Amex)
      + "(?![0-9]|[.,][0-9])",
        Opts, MatchTimeout);

    // US SSN 123-45-6789, optional hyphen/space groups; the reserved blocks are excluded so a
    // room/product id shaped like one stays visible. Often a credential on the same wall/slide as
    // employee PII (full legal name, birthday) in HR and tax-prep screenshots.
    private static readonly Regex SsnRx = new(
        "(?<![0-9A-Za-z\\-])"
      + "(?!000|666|9[0-9]{2})[0-9]{3}([ \\-])(?!00)[0-9]{2}\\1(?!0000)[0-9]{4}"
      + "(?![0-9\\-])",
        Opts, MatchTimeout);

    // Canadian SIN 123-456-789 (NAS/RAS in French). Listed after the SSN: on three-3-3-3 groups
    // the stricter variable-group SSN pattern wins; SIN catches the fixed-grouping residue.
    private static readonly Regex SinRx = new(
        "(?<![0-9A-Za-z\\-])(?<![0-9] )[0-9]{3}([ \\-])[0-9]{3}\\1[0-9]{3}(?![0-9\\-]|[.,][0-9]|\\1[0-9])",
        Opts, MatchTimeout);

    // Phone: optional +1, then 3-3-4 with . / - / ( ) separators. The leading (?<![0-9A-Za-z+])
    // stops a trailing label token ([EMAIL] etc.) from feeding a phone number.
    private static readonly Regex PhoneNaRx = new(
        "(?<![0-9A-Za-z+])"
      + "(?:\\+?1[ .\\-]?)?(?:\\([2-9][0-9]{2}\\)[ .\\-]?|[2-9][0-9]{2}[ .\\-]?)"
      + "[2-9][0-9]{2}[ .\\-]?[0-9]{4}(?![0-9])",
        Opts, MatchTimeout);

    // International E.164-style: an explicit '+' (so a bare digit run like an account number isn't
    // mistaken for a number without a country code) followed by 3-6 digit groups.
    private static readonly Regex PhoneIntlRx = new(
        "(?<![0-9A-Za-z+])\\+[1-9][0-9]{0,3}(?:[ .\\-]?(?:\\([0-9]{1,4}\\)|[0-9]{1,4})){2,6}(?![0-9])",
        Opts, MatchTimeout);

    // Dotted-quad IPv4 — a strong support-ticket fingerprint. The leading lookbehind keeps it from
    // firing inside a version string ("v1.2.3.4") or a longer dotted run; the trailing lookahead stops
    // it biting the host part of a dotted-quad cut off mid-octet.
    private static readonly Regex Ipv4Rx = new(
        "(?<![0-9.vV])"
      + "(?:(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\\.){3}"
      + "(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(?![0-9]|\\.[0-9])",
        Opts, MatchTimeout);

    /// <summary>
    /// Finds personal-data spans in <paramref name="text"/>. Runs the per-kind detectors, drops a result if its
    /// kind fails a sanity check (an "IBAN" that fails the ISO-13616 mod-97 checksum, or a "card
    /// number" that fails Luhn, is almost certainly a false positive — e.g. a long order ID), then
    /// merges anything that overlaps into one spanning match each (keeping the most destructive kind).
    /// </summary>
    /// <param name="text">The text to scan, typically one line of the screenshot re-joined by position.</param>
    /// <param name="minAccountDigits">Minimum run length for the account-run detector; see <see cref="DefaultMinAccountDigits"/> and <see cref="MinAccountDigitsCeiling"/>.</param>
    /// <returns>
    /// Non-overlapping <see cref="PersonalDataMatch"/> values with <see cref="PersonalDataMatch.Start"/> /
    /// <see cref="PersonalDataMatch.Length"/> in <paramref name="text"/>'s coordinate space. Empty when nothing
    /// matched. A pass that times out, and every pass after it, contributes no matches (see class remarks).
    /// </returns>
    public static IReadOnlyList<PersonalDataMatch> Detect(string text, int minAccountDigits = DefaultMinAccountDigits)
    {
        // Null or empty text returns the shared empty array without running any regex.
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<PersonalDataMatch>();
        }

        var hits = new List<PersonalDataMatch>();

        // The passes run in a fixed order, and a timeout jumps straight to the merge, so the
        // passes placed earlier are the ones still reported when a later one times out. Every pass
        // scans the same unmodified text; overlaps between kinds are settled only in Merge.
        try
        {
            // Email is the highest-confidence signal and most destructive to miss if mid-word.
            Collect(hits, EmailRx, text, PersonalDataKind.Email);

            // IBAN: ISO-13616 mod-97 checksum. Card: Luhn-shaped and varied. National id (SSN/SIN)
            // catches formatted US/Canada identifiers; phone covers the common formats. Account-run
            // still runs after all of them on whatever is left, using the clamped threshold.
            Collect(hits, IbanRx, text, PersonalDataKind.Iban, IsValidIban);
            Collect(hits, CardRx, text, PersonalDataKind.Card, IsValidCard);
            Collect(hits, SsnRx, text, PersonalDataKind.NationalId);
            Collect(hits, SinRx, text, PersonalDataKind.NationalId);
            Collect(hits, PhoneNaRx, text, PersonalDataKind.Phone);
            Collect(hits, PhoneIntlRx, text, PersonalDataKind.Phone,
                s =>
                {
                    // E.164 caps at 15 digits. A hard '+'-anchored number that fails this range is a false
                    // +prefix match, and PhoneIntlRx spans are hard to bound by digit count on their own.
                    var n = Digits(s).Length;
                    // "+44 20 1234" holds eight digits and is the shortest input that passes. Up
                    // to fifteen digits still passes; a sixteenth fails.
                    return n >= 8 && n <= 15;
                });
            Collect(hits, Ipv4Rx, text, PersonalDataKind.Ipv4);

            // The account regex is built on each call because its repetition count depends on the
            // threshold. Out-of-range values are clamped first, so 3 becomes 6 and 25 becomes 19.
            // With 9, "12345678" is skipped and "123456789" is flagged. A run right after '$',
            // '#', '/', '.' or '-' is not flagged, and neither is one followed by a decimal part
            // such as "123456789.50".
            Collect(hits, AccountRx(ClampMinAccountDigits(minAccountDigits)), text, PersonalDataKind.Account);
        }
        catch (RegexMatchTimeoutException)
        {
            // Keep whatever the earlier passes found.
        }

        return Merge(hits);
    }

    /// <summary>Minimum run length when none is specified, when unset, or on a bad input — matches v2.7.0 (`{9,}`).</summary>
    public const int DefaultMinAccountDigits = 9;

    /// <summary>Lowest threshold a caller can ask for.</summary>
    public const int MinAccountDigitsFloor = 6;

    /// <summary>
    /// Highest threshold a caller can ask for. Past 19 digits is past every card / tracking /
    /// national-id format we cover — raising it further just catches long document serials that
    /// redacting wouldn't usefully address.
    /// </summary>
    public const int MinAccountDigitsCeiling = 19;

    /// <summary>
    /// Pins a caller-supplied account-run threshold (from a settings file, an IPC request, the UI…)
    /// into <c>[<see cref="MinAccountDigitsFloor"/>, <see cref="MinAccountDigitsCeiling"/>]</c> before
    /// it reaches the regex. The <see cref="DefaultMinAccountDigits"/> default is only ever a starting
    /// point, not a clamp (a value inside the range passes through unchanged).
    /// </summary>
    public static int ClampMinAccountDigits(int value) =>
        Math.Clamp(value, MinAccountDigitsFloor, MinAccountDigitsCeiling);

    /// <summary>A bare run of account / order / reference digits of at least <paramref name="minDigits"/>.</summary>
    private static Regex AccountRx(int minDigits) => new(
        "(?<![0-9A-Za-z#$€£¥/._\\-])" + "[0-9]{" + minDigits + ",}"
      + "(?![0-9A-Za-z/_\\-]|[.,][0-9])",
        Opts, MatchTimeout);

    /// <summary>
    /// Findings on the whole, joined per OCR line (each line muted independently). Word offsets are
    /// mapped back to the line's boxes; overlapping hits merge by <see cref="Merge"/>; boxes contained in
    /// another box are dropped by <see cref="DropContained"/>.
    /// </summary>
    /// <param name="lines">
    /// Each inner list is one OCR line's words in reading order, each carrying its recognized
    /// <see cref="PiiWord.Text"/> and rectangle <see cref="PiiWord.Box"/>. Single-word lines still run
    /// through <see cref="Detect(string, int)"/>.
    /// </param>
    /// <param name="minAccountDigits">
    /// Minimum account-run length, forwarded to <see cref="Detect(string, int)"/>; clamped into
    /// <c>[<see cref="MinAccountDigitsFloor"/>, <see cref="MinAccountDigitsCeiling"/>]</c>.
    /// </param>
    /// <param name="padding">
    /// Uniform pixel padding added on every side of each match's union box, so a redaction bar
    /// envelopes the OCR'd glyph extents it's standing over rather than brushing them. Default
    /// <see langword="0"/>.
    /// </param>
    /// <returns>
    /// One <see cref="PersonalDataBox"/> per surviving match, padded by <paramref name="padding"/> where
    /// supplied. Empty when no line carries any word.
    /// </returns>
    public static IReadOnlyList<PersonalDataBox> DetectBoxes(
        IEnumerable<IReadOnlyList<PiiWord>> lines, int minAccountDigits = DefaultMinAccountDigits, double padding = 0d)
    {
        var boxes = new List<PersonalDataBox>();
        foreach (var line in lines)
        {
            if (line.Count == 0)
            {
                continue;
            }
            var wordStart = new int[line.Count];
            var sb = new StringBuilder();
            // Join words with single spaces.
            for (var i = 0; i < line.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                // These offsets must line up with the joined string that Detect sees. For example,
                // "Card" and "4111" start at 0 and 5 in "Card 4111".
                wordStart[i] = sb.Length;
                sb.Append(line[i].Text);
            }

            // Each line is scanned on its own, so a value split across two OCR lines never becomes
            // one match.
            foreach (var m in Detect(sb.ToString(), minAccountDigits))
            {
                // Union every word overlapping this match's [Start, End) span into its box.
                PiiRect? box = null;
                for (var i = 0; i < line.Count; i++)
                {
                    var ws = wordStart[i];
                    var we = ws + line[i].Text.Length;
                    // This is a half-open overlap test, so a word counts only if it shares at
                    // least one character with the match. A match that covers only part of a word
                    // still blacks out the whole word box.
                    if (we <= m.Start || ws >= m.End)
                    {
                        continue;
                    }
                    box = box is { } acc ? acc.Union(line[i].Box) : line[i].Box;
                }

                if (box is { } b)
                {
                    // Uniform pad expands the union on each side. x/y/w/h are arbitrary
                    // recognized-text rectangles; do not clamp to the page.
                    boxes.Add(new PersonalDataBox(m.Kind, padding > 0
                        ? new PiiRect(b.X - padding, b.Y - padding, b.W + 2 * padding, b.H + 2 * padding)
                        : b));
                }
            }
        }

        // Containment is checked across the boxes of all lines together, not just within one line.
        return DropContained(boxes);
    }

    /// <summary>
    /// Removes any box that lies wholly inside another in the list (within <paramref name="tolerance"/>
    /// pixels on every side). Of two boxes that contain each other, the one with the lower index is
    /// kept. <c>Detect(string, int)</c> already merges overlapping spans into one span per line, so a
    /// box inside another adds no bar of its own.
    /// </summary>
    internal static List<PersonalDataBox> DropContained(List<PersonalDataBox> boxes, double tolerance = 4d)
    {
        // With fewer than two boxes, the list passed in is returned itself, not a copy.
        if (boxes.Count < 2)
        {
            return boxes;
        }
        var kept = new List<PersonalDataBox>(boxes.Count);
        for (var i = 0; i < boxes.Count; i++)
        {
            var bi = boxes[i].Box;
            var dropped = false;
            for (var j = 0; j < boxes.Count && !dropped; j++)
            {
                if (i == j)
                {
                    continue;
                }
                var bj = boxes[j].Box;
                // With tolerance 4, (10, 10, 20, 10) and (12, 12, 20, 10) each count as inside the
                // other, so near-identical bars collapse to one. The dropped box's Kind is lost.
                var biInsideBj = bi.X >= bj.X - tolerance && bi.Y >= bj.Y - tolerance
                    && bi.Right <= bj.Right + tolerance && bi.Bottom <= bj.Bottom + tolerance;
                if (!biInsideBj)
                {
                    continue;
                }
                var bjInsideBi = bj.X >= bi.X - tolerance && bj.Y >= bi.Y - tolerance
                    && bj.Right <= bi.Right + tolerance && bj.Bottom <= bi.Bottom + tolerance;
                // Identical boxes (bjInsideBi also true) keep the lower index, drop the later one.
                if (!bjInsideBi || j < i)
                {
                    dropped = true;
                }
            }
            if (!dropped)
            {
                kept.Add(boxes[i]);
            }
        }
        return kept;
    }

    /// <summary>Luhn checksum over a digit string; a valid card number passes (right end is the check digit).</summary>
    internal static bool Luhn(string digits)
    {
        // An empty string is rejected rather than counted as a zero sum.
        if (digits.Length == 0)
        {
            return false;
        }
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Digits are counted from the right, so the check digit sits at position 0 and every
            // second digit after it is doubled. For "18": 8 + (1 × 2) = 10, which is valid. A
            // doubled 7 gives 14 − 9 = 5. Input must be ASCII digits only; callers pass the output
            // of Digits.
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1)
            {
                d *= 2;
                if (d > 9)
                {
                    d -= 9;
                }
            }
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// Card shape check — 13 to 19 digits; a flat digit run must also pass <b>Luhn</b> and show
    /// <b>digit variety</b> (not all one repeated digit). Luhn alone (1 in 10 of random strings) is too
    /// trigger-happy on a plain digit run.
    /// </summary>
    private static bool IsValidCard(string s)
    {
        var digits = Digits(s);
        var len = digits.Length;
        // The upper bound reuses the account ceiling, which equals the 19-digit card maximum. A
        // 20-digit run is rejected here.
        if (len < 13 || len > MinAccountDigitsCeiling)
        {
            return false;
        }
        // In the separator-grouped branch, any non-digit is a separator. In the flat
        // 13–19-digit branch, s is already all digits.
        if (digits.Length != s.Length)
        {
            // Only the length gate applies to grouped shapes, so grouped digits are flagged even
            // when Luhn fails.
            return true; // separator-grouped: length-gated only
        }
        // A run of one repeated digit such as "0000000000000" passes Luhn with a sum of 0, so it
        // is rejected here instead.
        if (digits.All(c => c == digits[0]))
        {
            return false;
        }
        return Luhn(digits);
    }

    /// <summary>
    /// IBAN shape check — a 15–34 character length gate, then for an unspaced candidate the
    /// <b>ISO-13616 mod-97</b> checksum (letters → 10..35, ASCII digits). A spaced candidate with at
    /// least ten digits passes on length alone.
    /// </summary>
    private static bool IsValidIban(string s)
    {
        var spaceless = s.Replace(" ", string.Empty);
        var len = spaceless.Length;
        if (len < 15 || len > 34)
        {
            return false;
        }
        // A spaced (group-of-four) IBAN almost certainly passes mod-97, so length is enough there.
        if (spaceless.Length != s.Length && Digits(s).Length >= 10)
        {
            return true;
        }
        // ISO-13616 mod-97: move the 4-char country+check prefix to the end, expand A–Z to 10..35, mod 97 == 1.
        var rearranged = spaceless.Substring(4) + spaceless.Substring(0, 4);
        var remainder = 0;
        foreach (var ch in rearranged)
        {
            int val;
            if (char.IsAsciiDigit(ch))
            {
                val = ch - '0';
            }
            else if (ch is >= 'A' and <= 'Z')
            {
                val = ch - 'A' + 10;
            }
            else
            {
                // Any character outside A–Z and 0–9, including lowercase letters, fails the check.
                return false;
            }
            // Each letter stands for two decimal digits, so it shifts the remainder by 100 rather
            // than 10. For example, remainder 5 followed by 'B' (11) gives 511 % 97 = 26. Reducing
            // at every step keeps the running value below 9,700, so no big-integer arithmetic is
            // needed.
            remainder = val >= 10 ? (remainder * 100 + val) % 97 : (remainder * 10 + val) % 97;
        }
        return remainder == 1;
    }

    /// <summary>The ASCII digits of <paramref name="s"/>, in order.</summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    private static void Collect(
        List<PersonalDataMatch> hits,
        Regex rx,
        string text,
        PersonalDataKind kind,
        Func<string, bool>? isValid = null)
    {
        foreach (Match m in rx.Matches(text))
        {
            // Validators receive the matched text with its spaces and separators still in it.
            if (m.Length > 0 && (isValid is null || isValid(m.Value)))
            {
                hits.Add(new PersonalDataMatch(kind, m.Index, m.Length));
            }
        }
    }

    /// <summary>
    /// Sorts candidates by start, then longest-first on ties, and walks them together — starting a new
    /// final match whenever the next candidate
    /// is past what's been covered, otherwise extending the current final match to cover it too. A match that
    /// <em>ends</em> where the next one starts is <em>adjacent</em>, not overlapping, and stays separate.
    /// </summary>
    /// <remarks>
    /// When two detector results cover the same region (an email also matched a digit-run
    /// detector for the '123456' inside the local part, say), the merged match takes the kind with
    /// the lower <c>(int)PersonalDataKind</c> — i.e. earlier-declared wins, since
    /// <see cref="PersonalDataKind.Email"/> is the most destructive kind to drop and should win.
    /// </remarks>
    private static List<PersonalDataMatch> Merge(List<PersonalDataMatch> hits)
    {
        // OrderBy is stable, so candidates with the same start and length keep the order the
        // passes added them in. Longest-first means the first candidate at a shared start already
        // reaches at least as far as the others.
        var ordered = hits.OrderBy(h => h.Start).ThenByDescending(h => h.Length).ToList();
        var merged = new List<PersonalDataMatch>();
        foreach (var h in ordered)
        {
            // This test is strict, so a candidate starting exactly at the current end is adjacent
            // and opens a new match. For example, [0,10) Email and [3,9) Account fold into one
            // [0,10) Email, while [0,5) and [5,8) stay two matches.
            if (merged.Count > 0 && h.Start < merged[^1].End)
            {
                var prev = merged[^1];
                var end = Math.Max(prev.End, h.End);
                // Across a chain of folded candidates, the merged span ends up with the
                // earliest-declared kind among all of them.
                var kind = (PersonalDataKind)Math.Min((int)prev.Kind, (int)h.Kind);
                merged[^1] = new PersonalDataMatch(kind, prev.Start, end - prev.Start);
            }
            else
            {
                merged.Add(h);
            }
        }
        return merged;
    }
}
