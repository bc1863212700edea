/*
 * Builds project access-control lists from legacy cost-center permissions. It runs after projects
 * are migrated and reads no table of its own. Each distinct project/person pair grants that person
 * access, but only when the person also holds a cost-unit permission with number '000000'. On team
 * projects these entries gain ChangeAuthorization. A second pass gives each team project's
 * responsible person that same right, adding the person if absent. Everything is saved once, and
 * afterwards the lists created here are detached.
 */
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Permission;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Projektberechtigung")]
    [RequiresMigrator(typeof(ProjektMigrator))]
    class ProjektBerechtigungMigrator : TableMigrator
    {
        /// <summary>
        /// Collects the ACLs newly created in CreateAccessControlList so they can be detached after
        /// saving. The HashSet keeps each ACL once.
        /// </summary>
        private readonly ICollection<object> objectsToDetach = new HashSet<object>();

        public ProjektBerechtigungMigrator(DataMigrator migrator)
            : base(migrator) { }

        /// <summary>
        /// Null because the data comes from custom queries rather than one keyed table.
        /// </summary>
        protected override string TableName => null;
        protected override string KeyField => null;

        public override IEnumerable<CheckError> GetErrors() => new CheckError[0];

        public override void MigrateTable(IProgress<double> progress = null)
        {
            // ToDictionary throws if two projects, or two persons, share a number.
            var projects = Context.Set<Projekt>().ToDictionary(p => p.Nummer);
            var persons = Context.Set<Telrovik.DataModels.Staff.Person>().ToDictionary(p => p.PN, p => p.Id);
            var teamProjects = GetDatabaseRows("SELECT ProjektNr FROM tblProjekte WHERE Team = 1").Select(r => Cast<string>(r["ProjektNr"])).ToArray();
            // GROUP BY removes duplicate project/person pairs, so a person is added to a project's
            // list at most once by this loop.
            var rows = GetDatabaseRows(@"SELECT tblKostenrechnungsDaten.ProjektNr, tblBerechtigungKSt.PN From tblKostenrechnungsDaten 
                                           JOIN tblBerechtigungKSt ON tblBerechtigungKSt.KStNr = tblKostenrechnungsDaten.KStNr 
                                           WHERE tblKostenrechnungsDaten.ProjektNr IS NOT NULL 
                                           AND EXISTS (SELECT * FROM tblBerechtigungKTr WHERE tblBerechtigungKTr.KTrNr = '000000' AND tblBerechtigungKTr.PN = tblBerechtigungKSt.PN) 
                                           GROUP BY tblKostenrechnungsDaten.ProjektNr, tblBerechtigungKSt.PN");

            // AsEnumerable moves the projection into memory, so the nullable responsible id can
            // become a zero- or one-element sequence.
            var teamProjectAcls = Context.Set<Projekt>().Where(p => teamProjects.Contains(p.Nummer))
                .Select(p => new { p.Nummer, p.AccessControlList, p.VerantwortlicherId }).AsEnumerable()
                .Select(p => new { p.Nummer, p.AccessControlList, Responsibles = new[] { p.VerantwortlicherId }.Where(i => i.HasValue).Select(i => i.Value) });
            var current = 0;
            // Progress runs over both loops. Because current is reported before it is incremented,
            // values go from 0 up to (total-1)/total.
            var total = rows.Count() + teamProjectAcls.Count();

            foreach (var row in rows)
            {
                // Throws if a row names a project that was not migrated.
                var project = projects[Cast<string>(row["ProjektNr"])];
                CreateAccessControlList(project);
                var person = new AccessListPerson { PrincipalId = persons[Cast<string>(row["PN"])] };
                if (teamProjects.Contains(project.Nummer))
                    person.ExtendedPermissions |= ExtendedPermission.ChangeAuthorization;
                project.AccessControlList.Persons.Add(person);
                progress?.Report(current++ / (double)total);
            }

            foreach (var teamProject in teamProjectAcls)
            {
                // When no ACL exists, a new one with only a Persons list is assigned to the
                // project. That ACL is not added to objectsToDetach.
                var acl = teamProject.AccessControlList ?? (projects[teamProject.Nummer].AccessControlList = new AccessControlList { Persons = new List<AccessListPerson>() });
                foreach (var responsible in teamProject.Responsibles)
                {
                    // SingleOrDefault throws if the responsible person already appears more than
                    // once in the list.
                    var person = acl.Persons.SingleOrDefault(p => p.PrincipalId == responsible);
                    if (person == null)
                    {
                        person = new AccessListPerson { PrincipalId = responsible };
                        acl.Persons.Add(person);
                    }
                    // The OR keeps any permissions the entry already had.
                    person.ExtendedPermissions |= ExtendedPermission.ChangeAuthorization;
                }
                progress?.Report(current++ / (double)total);
            }

            Context.SaveChanges();

            // Detaching comes after SaveChanges so the new ACLs are persisted first.
            Detach(objectsToDetach);
        }

        /// <summary>
        /// Creates an empty ACL only when the object has none, and records it for detaching. An
        /// existing ACL is left untouched.
        /// </summary>
        protected void CreateAccessControlList<TObj>(TObj obj)
            where TObj : IAccessListControlled
        {
            if (obj.AccessControlList == null)
            {
                obj.AccessControlList = new AccessControlList
                {
                    Persons = new List<AccessListPerson>(),
                    Groups = new List<AccessListGroup>()
                };

                objectsToDetach.Add(obj.AccessControlList);
            }
        }

        public override void PostMigrate(IProgress<double> progress = null) { /* No post-migration task to execute */ }
    }
}
