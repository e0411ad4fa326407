/*
 * Checks a password held in a MaskedBuffer against rules read from a JSON object: minimum length,
 * longest run of one repeated character, runs of keyboard-adjacent keys, and how many symbol
 * groups it uses. PasswordPolicy builds a SymbolGroups and an AdjacentKeys from the same JObject.
 * It sets either one to null when its limit is zero, and that turns the check off. CheckPassword
 * runs each remaining check on its own and stores each outcome in a PolicyCheckResult, whose OK is
 * true only when all four flags are true.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.UKEP;
using GARDELIX.Passwords;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARDELIX.Data
{
    public class PasswordPolicy
    {
        /// <summary>
        /// Null when the minimum group count is zero; CheckPassword then counts the group check as
        /// passed.
        /// </summary>
        public SymbolGroups symbolGroups;
        /// <summary>
        /// Null when the adjacent-key limit is zero, so the check is skipped; AdjacentKeys already
        /// turns any limit of 1 or less into zero.
        /// </summary>
        public AdjacentKeys adjacentKeys;
        /// <summary>
        /// Zero turns the length check off.
        /// </summary>
        public int minLength;
        /// <summary>
        /// Longest allowed run of one repeated character; zero turns the check off.
        /// </summary>
        public int maxRecurring;
        /// <summary>
        /// Parsed in place of the argument when the constructor gets null; its values are then read
        /// through the same keys as any supplied policy.
        /// </summary>
        public const string DEFAULT_POLICY = @"
        {
            ""password_min_length"": 6, 
            ""password_max_recurring_symbols"": 0, 
            ""password_max_adjacent_keys"": 0, 
            ""password_symbol_groups"": [""a-z"", ""A-Z"", ""0-9""], 
            ""password_min_symbol_groups"": 2, 
        }
        ";


        public PasswordPolicy(JObject o)
        {
            if (o == null) {
              o = JsonConvert.DeserializeObject<JObject>(DEFAULT_POLICY);
            }

            symbolGroups = new SymbolGroups(o);
            // A minimum of zero groups would pass every password, so the whole group check is
            // dropped.
            if (symbolGroups.MinCount == 0)
            {
                symbolGroups = null;
            }

            adjacentKeys = new AdjacentKeys(o);
            if (adjacentKeys.maxAdjacentKeys == 0)
            {
                adjacentKeys = null;
            }

            // A missing key gives zero, and zero turns that check off.
            minLength = o.ContainsKey(S.CONFIG.PASSWORD_MIN_LENGTH) ? o[S.CONFIG.PASSWORD_MIN_LENGTH].Value<int>() : 0;
            maxRecurring = o.ContainsKey(S.CONFIG.PASSWORD_MAX_RECURRING_SYMBOLS) ? o[S.CONFIG.PASSWORD_MAX_RECURRING_SYMBOLS].Value<int>() : 0;
        }


        public override string ToString()
        {
            return string.Format("PasswordPolicy{{min_length:{0}, max_recurring:{1}, groups:{2}, adjacent:{3}}}", minLength, maxRecurring, symbolGroups, adjacentKeys);
        }

        public bool PasswordHasRecurringSymbols(MaskedBuffer password)
        {
            // Encoding.ASCII writes one byte per character and turns non-ASCII characters into
            // '?', so each index in b matches a position in the password.
            byte[] b = Encoding.ASCII.GetBytes(password.CopyText());
            Random rnd = new Random();
            // A run is flagged once it reaches n = maxRecurring + 1 equal bytes, so a password
            // shorter than n cannot contain one.
            int n = maxRecurring + 1;
            if (b.Length < n)
            {
                return false;
            }

            // For each start p, j counts how many bytes from p onward equal b[p]. With
            // maxRecurring 2, "xaaab" at p = 1 matches at k = 1 and k = 2, so j reaches 3, which
            // is above 2, and the method returns true. For "xaab", j never gets past 2.
            for (int p = 0; p <= b.Length - n; p++)
            {
                int j = 1;
                int v = b[p];
                for (int k = 1; k <= maxRecurring; k++)
                {
                    if (b[p + k] != v)
                    {
                        break;
                    }

                    j++;
                    if (j > maxRecurring)
                    {
                        // The ASCII copy is overwritten with random bytes before the result is
                        // returned, so the password's bytes do not stay in this array.
                        rnd.NextBytes(b);
                        return true;
                    }
                }
            }

            rnd.NextBytes(b);
            return false;
        }

        public PolicyCheckResult CheckPassword(MaskedBuffer password)
        {
            // The checks run independently, so the caller learns of every failed rule and not just
            // the first one. A rule turned off by a zero limit or a null helper counts as passed.
            PolicyCheckResult ret = new PolicyCheckResult();
            ret.minLengthOk = minLength == 0 || password.Length() >= minLength;
            ret.adjacentKeysOk = adjacentKeys == null || !adjacentKeys.PasswordHasAdjacentKeys(password);
            ret.symbolGroupsOk = symbolGroups == null || symbolGroups.PasswordHasEnoughSymbolGroups(password);
            ret.maxRecurringOk = maxRecurring == 0 || !PasswordHasRecurringSymbols(password);
            return ret;
        }
    }

    public class PolicyCheckResult
    {
        public bool minLengthOk;
        public bool maxRecurringOk;
        public bool adjacentKeysOk;
        public bool symbolGroupsOk;

        /// <summary>
        /// A preset result with every flag true, so its OK is true. It is one shared instance held
        /// in a public static field.
        /// </summary>
        public static PolicyCheckResult EmptyPassword = new PolicyCheckResult()
        {
            minLengthOk = true,
            maxRecurringOk = true,
            adjacentKeysOk = true,
            symbolGroupsOk = true,
        };

        public bool OK
        {
            get
            {
                return this.minLengthOk && this.maxRecurringOk && this.adjacentKeysOk && this.symbolGroupsOk;
            }
        }

        public override string ToString()
        {
            return string.Format("minLengthOk: {0}, maxRecurringOk: {1}, adjacentKeysOk: {2}, symbolGroupsOk: {3}", minLengthOk, maxRecurringOk, adjacentKeysOk, symbolGroupsOk);
        }
    }

    public class Group
    {
        public bool IsRange;
        public int l;
        public int r;
        public byte[] list;
        public string grp;

        public Group(string group)
        {
            this.grp = group;
            // Exactly three characters with '-' in the middle, such as "a-z", make an inclusive
            // byte range from l to r. Any other string, including "-" or "a-", is treated as a set
            // of listed bytes.
            if (group.Length == 3 && group[1] == '-')
            {
                this.IsRange = true;
                // For "0-9", l is the byte of '0' and r is the byte of '9', and both ends count as
                // inside the range.
                byte[] bytes = Encoding.ASCII.GetBytes(group);
                this.l = bytes[0];
                this.r = bytes[2];
                return;
            }

            this.list = Encoding.ASCII.GetBytes(group);
        }

        public override string ToString() => grp;
    }

    public class SymbolGroups
    {
        public int MinCount;
        public List<Group> Groups;

        public SymbolGroups(JObject x)
        {
            // Groups stays null when the policy has no group list.
            this.MinCount = x.ContainsKey(S.CONFIG.SYMBOL_GROUP_MIN_COUNT) ? x[S.CONFIG.SYMBOL_GROUP_MIN_COUNT].Value<int>() : 0;
            if (x.ContainsKey(S.CONFIG.SYMBOL_GROUPS))
            {
                this.Groups = new List<Group>();
                JArray val = x[S.CONFIG.SYMBOL_GROUPS].Value<JArray>();
                foreach (JToken item in val)
                {
                    this.Groups.Add(new Group(item.Value<string>()));
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Group grp in this.Groups)
            {
                sb.Append("[").Append(grp).Append("]");
            }

            return sb.ToString();
        }

        public bool PasswordHasEnoughSymbolGroups(MaskedBuffer password)
        {
            int found = 0;
            byte[] copy = Encoding.ASCII.GetBytes(password.CopyText());
            // Each group adds at most one to found, however many of its characters appear. With
            // groups a-z, A-Z, 0-9 and MinCount 2, "abc123" scores 2 and passes, while "abcdef"
            // scores 1 and fails.
            for (int j = 0; j < this.Groups.Count; j++)
            {
                Group grp = this.Groups[j];
                int single_found = 0;
                if (grp.IsRange)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy[i] <= grp.r && copy[i] >= grp.l)
                        {
                            single_found = 1;
                            break;
                        }
                    }
                }
                else
                {
                    for (int k = 0; k < copy.Length; k++)
                    {
                        for (int m = 0; m < grp.list.Length; m++)
                        {
                            if (copy[k] == grp.list[m])
                            {
                                single_found = 1;
                                break;
                            }
                        }

                        if (single_found > 0)
                        {
                            break;
                        }
                    }
                }

                found += single_found;
            }

            // The byte copy of the password is overwritten with random bytes before the result is
            // returned.
            Random rnd = new Random();
            rnd.NextBytes(copy);
            return found >= this.MinCount;
        }
    }

    public class AdjacentKeys
    {
        /// <summary>
        /// The window length minus one: a run of maxAdjacentKeys + 1 keys in a row fails the check.
        /// </summary>
        public int maxAdjacentKeys;
        /// <summary>
        /// Holds every window of that length cut from each row in ADJACENT_GROUPS; null when the
        /// check is off.
        /// </summary>
        private List<byte[]> slices;

        /// <summary>
        /// Each keyboard row appears forward and reversed, in both shifted and unshifted form, so
        /// reversed runs such as "ewq" also match.
        /// </summary>
        private static readonly List<string> ADJACENT_GROUPS = new List<string>
        {
            "`1234567890-=",
            "=-0987654321`",
            "qwertyuiop[]",
            "][poiuytrewq",
            "QWERTYUIOP{}",
            "}{POIUYTREWQ",
            "asdfghjkl;'\\",
            "\\';lkjhgfdsa",
            "ASDFGHJKL:\"|",
            "|\":LKJHGFDSA",
            "zxcvbnm,./",
            "/.,mnbvcxz",
            "ZXCVBNM<>?",
            "?><MNBVCXZ"
        };

        public AdjacentKeys(JObject o)
        {
            maxAdjacentKeys = o.ContainsKey(S.CONFIG.PASSWORD_MAX_ADJACENT_KEYS) ? o[S.CONFIG.PASSWORD_MAX_ADJACENT_KEYS].Value<int>() : 0;
            // A missing key or a limit of 1 or less is stored as 0, which PasswordPolicy reads as
            // off.
            if (maxAdjacentKeys <= 1)
            {
                maxAdjacentKeys = 0;
            }

            if (maxAdjacentKeys == 0)
            {
                return;
            }

            slices = new List<byte[]>();
            // With a limit of 2, n is 3 and the row "zxcvbnm,./" gives eight slices, from "zxc" to
            // ",./". Rows shorter than n give none.
            int n = maxAdjacentKeys + 1;
            foreach (string s in ADJACENT_GROUPS)
            {
                if (s.Length >= n)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(s);
                    for (int j = 0; j <= s.Length - n; j++)
                    {
                        byte[] b = new byte[n];
                        Array.Copy(bytes, j, b, 0, n);
                        slices.Add(b);
                    }
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}", maxAdjacentKeys);
        }

        public bool PasswordHasAdjacentKeys(MaskedBuffer password)
        {
            int n = maxAdjacentKeys + 1;
            if (password.Length() < n)
            {
                return false;
            }

            byte[] copy = Encoding.ASCII.GetBytes(password.CopyText());
            Random rnd = new Random();
            // Every n-byte window of the password is compared with every slice. For "pass123" with
            // a limit of 2, the window "123" equals a slice from the number row, so the method
            // returns true.
            for (int i = 0; i < copy.Length - n + 1; i++)
            {
                byte[] x = new byte[n];
                Array.Copy(copy, i, x, 0, n);
                foreach (byte[] s in slices)
                {
                    if (s.SequenceEqual(x))
                    {
                        // The window and the whole copy are both overwritten with random bytes
                        // before the result leaves the method.
                        rnd.NextBytes(x);
                        rnd.NextBytes(copy);
                        return true;
                    }
                }

                rnd.NextBytes(x);
            }

            rnd.NextBytes(copy);
            return false;
        }
    }
}
