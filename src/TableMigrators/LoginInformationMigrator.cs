/*
 * Creates login records from tblHilfen rows, each linked to the Person whose PN the row names. A
 * username containing a backslash gets a plain LoginInformation without a password. Any other
 * username gets a LoginAndPasswordInformation whose password comes from passwordFunc. The
 * constructor picks that function once from PasswordBehavior: no password, a password built from
 * Person properties through a pattern, or one read from a tab-separated file. Records are queued
 * with LazyAdd and written by LazyFinish.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Telrovik.DataModels.Staff;
using System.Reflection;
using Telrovik.Utils;
using System;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Anmeldung")]
    class LoginInformationMigrator : TableMigrator
    {
        /// <summary>
        /// The pattern fields are set only for SetByPattern, and passwordItems only for SetByFile;
        /// in the other modes they stay null.
        /// </summary>
        private readonly string passwordPattern;
        private readonly IEnumerable<(PropertyInfo, bool)> passwordProperties;
        private readonly IDictionary<string, string> passwordItems;
        private readonly Func<string, Person, SecureString> passwordFunc;

        public LoginInformationMigrator(DataMigrator migrator) : base(migrator)
        {
            switch (migrator.PasswordBehavior)
            {
                case DataMigrator.LoginPasswordBehavior.SetInvalid:
                    // SetInvalid gives every password-based login a null password.
                    this.passwordFunc = delegate { return null; };
                    break;
                case DataMigrator.LoginPasswordBehavior.SetByPattern:
                    var (pattern, properties) = GetPatternInfo(migrator.PasswordString);
                    this.passwordProperties = properties;
                    this.passwordPattern = pattern;
                    this.passwordFunc = GetPasswordByPattern;
                    break;
                case DataMigrator.LoginPasswordBehavior.SetByFile:
                    this.passwordItems = new Dictionary<string, string>();
                    this.LoadPasswordData(migrator.PasswordString);
                    this.passwordFunc = GetPasswordFromFile;
                    break;
            }
        }

        protected override string TableName => "tblHilfen";
        protected override string KeyField => "Anwender";
        /// <summary>
        /// PN-to-Person map built once through GetLazy; ToDictionary throws on a duplicate PN.
        /// </summary>
        protected IDictionary<string, Person> Persons => GetLazy(() => Context.Set<Person>().ToDictionary(p => p.PN), nameof(Persons));

        public override IEnumerable<CheckError> GetErrors()
        {
            return CheckReference<PersonMigrator>("Person");
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            var logins = Select(new string[] { KeyField, "PN" })
                .Select(h => (Anwender: Cast<string>(h["Anwender"]), PN: Cast<string>(h["PN"])));
            double total = logins.Count();
            var i = 0;
            foreach (var (username, pn) in logins)
            {
                // Progress is the share finished before this row: with 4 rows it reports 0, 0.25,
                // 0.5 and 0.75, and then 1.0 after the loop.
                var current = i++ / total;
                // Throws KeyNotFoundException if the PN has no stored Person.
                var person = this.Persons[pn];
                LoginInformation info;
                // Backslash usernames get no password object at all, so passwordFunc is not called
                // for them.
                if (username.Contains('\\'))
                {
                    info = new LoginInformation();
                }
                else
                {
                    info = new LoginAndPasswordInformation
                    {
                        Password = this.passwordFunc(username, person)
                    };
                }
                info.Username = username;
                info.PersonId = person.Id;
                this.LazyAdd(info, true);
                progress?.Report(current);
            }
            progress?.Report(1.0);
            this.LazyFinish(true);
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // no migration
        }

        /// <summary>
        /// Replaces each {Name} or {Name,,} placeholder with a positional index and records the
        /// Person property plus whether ",," was present. For example "{X,,}-{PN}" becomes
        /// "{0}-{1}" with [(X, true), (PN, false)]. The counter advances once per match in order,
        /// so the indexes line up with the list. For an unknown name GetProperty stores null, and
        /// GetValue later throws.
        /// </summary>
        private static (string, IEnumerable<(PropertyInfo, bool)> ) GetPatternInfo(string pattern)
        {
            var properties = new List<(PropertyInfo, bool)>();
            var counter = 0;
            return (
                Regex.Replace(pattern, @"\{(\w+)(,,)?\}", delegate (Match match)
                {
                    var propertyMatch = match.Groups[1];
                    properties.Add((typeof(Person).GetProperty(propertyMatch.Value), match.Groups[2].Success));
                    return $"{{{counter++}}}";
                }),
                properties
                );
        }

        private SecureString GetPasswordByPattern(string username, Person person)
        {
            var arguments = passwordProperties.Select(p =>
            {
                var value = p.Item1.GetValue(person);
                // The ",," flag lowercases only string values; other values go to string.Format as
                // they are.
                if (value is string str && p.Item2)
                {
                    return str.ToLower();
                }
                return value;
            }).ToArray();
            // Argument order follows passwordProperties, which matches the indexes written by
            // GetPatternInfo.
            var password = string.Format(this.passwordPattern, arguments);
            var ss = new SecureString();
            ss.SetString(password);
            return ss;
        }

        private void LoadPasswordData(string file)
        {
            // Each line must be a username, a tab and a password: a line without a tab throws
            // IndexOutOfRangeException, a repeated username throws on Add, and fields after the
            // second are ignored.
            foreach (var pair in File.ReadAllLines(file))
            {
                var items = pair.Split('\t');
                passwordItems.Add(items[0], items[1]);
            }
        }

        private SecureString GetPasswordFromFile(string username, Person person)
        {
            // A username missing from the file gets a null password, as in SetInvalid mode.
            if (!passwordItems.ContainsKey(username))
            {
                return null;
            }
            var ss = new SecureString();
            ss.SetString(passwordItems[username]);
            return ss;
        }
    }
}
