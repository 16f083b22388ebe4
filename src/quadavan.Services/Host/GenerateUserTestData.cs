/*
 * Fills the database with test cardholders made from a CSV of names, contacts and addresses. For
 * each record it saves a CardHolder in a random tenant-less department, links it through an
 * MELLALIOMap to a controller access group chosen or created at random, and adds a WmsCredential
 * with a random Wiegand site code and card number when a Wiegand format is cached. The controller
 * comes from the uid, and its tenant is copied onto the credentials. Several SaveChanges calls per
 * record are needed because each later row uses the id generated by the previous save. The 50th
 * numbered user gets a fixed panel name, an encrypted PIN and access group 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using quadavan.EntityFrameworkCore;
using quadavan;
using System.IO;
using CsvHelper;
using System.Globalization;
using quadavan.ServiceCore.Shared;
using NUglify.Helpers;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.Entities;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCommon.Caching;

/*
 * Generates random cardholders for testing
 *
 * CSV-file: File path of csv file
 *
 * UID: Id of controller
 *
 * Count: Number of records to be generated, taken from the end of the file. If null, process all records.
 *
 */

namespace quadavan.Services.Host
{
    /// <summary>
    /// Property names match the CSV header columns, which CsvHelper uses by default to map fields.
    /// </summary>
    class UserCsv
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string company_name { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string post { get; set; }
        public string phone1 { get; set; }
        public string phone2 { get; set; }
        public string email { get; set; }
        public string web { get; set; }
    }

    /// <summary>
    /// Carries the database ids and card format alongside the upload fields, for
    /// AddNewUserCredential.
    /// </summary>
    class EntityCardInfo : UserUploadInfo
    {
        public int UserId { get; set; }
        public int ControllerId { get; set; }
        public int? TenantId { get; set; }
        public int CardFormat { get; set; }
    }

    class GenerateUserTestData
    {
        static public void GenerateRamdomCardholders(string csvFile, string uid, int? count)
        {
            int controllerId = UidHelper.GetControllerId(uid);
            using (var reader = new StreamReader(csvFile))
            using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
            {
                int? tenantId;
                // Records are read lazily from the open reader, so they must be enumerated inside
                // these using blocks, as the ForEach below does.
                var records = count == null ? csv.GetRecords<UserCsv>() : csv.GetRecords<UserCsv>().TakeLast((int)count);
                var context = quadavanServiceDbContext.CreateDbContext();

                int userNo = 1;
                Random rand = new Random();
                tenantId= null;
                // Get tenantId from controller
                var ctrl = context.Devices.FirstOrDefault(x => x.Id == controllerId);
                // With no matching device, tenantId stays null and the credentials get no tenant.
                if (ctrl != null) tenantId = ctrl.TenantId;

                // The department list must not be empty: with none, rand.Next(0, 0) returns 0 and
                // ElementAt(0) throws.
                var departments = GetDepartments(context);

                records.ForEach(userInfo =>
                {
                    string name = $"{userInfo.last_name} {userInfo.first_name}";
                    // The panel name is cut to 16 characters. For example, "Smithson Jonathan"
                    // (17) becomes "Smithson Jonatha".
                    if (name.Length > 16) name = name.Substring(0, 16);
                    
                    // userNo starts at 1 and grows only when a credential is built after a
                    // successful save. So this flag marks the 50th saved user, not the 50th CSV
                    // row.
                    var is7260 = userNo == 50;
                    int departmentIndex = rand.Next(0, departments.Count);
                    CardHolder user = new CardHolder()
                    {
                        CreationTime = DateTime.Now,
                        FirstName = userInfo.first_name,
                        LastName = userInfo.last_name,
                        Email = userInfo.email,
                        PanelUserName = is7260 ? "Master Galbevex" : name,
                        DepartmentId = departments.ElementAt(departmentIndex),
                    };

                    context.CardHolders.Add(user);
                    // The access group, mapping and credential are created only when the
                    // cardholder insert wrote at least one row, because they need user.Id.
                    if (context.SaveChanges() > 0)
                    {
                        var userId = user.Id;
                        // Create PAG for user
                        int mellalioId = CreateRandomPAG(context, controllerId, is7260);
                        var mellalioMap = new MELLALIOMap
                        {
                            MELLALIOId = mellalioId,
                            PrimaryId = userId,
                            MapType = MELLALIOMapType.User
                        };
                        context.MELLALIOMaps.Add(mellalioMap);
                        context.SaveChanges();

                        // Create Credentials
                        var credentialInfo = new EntityCardInfo()
                        {
                            UserPin = is7260 ? CryptoPrivate.EncryptCredential("4346") : null,
                            UserId = userId,
                            ControllerId =  controllerId,
                            TenantId = tenantId,
                            UserNumber = userNo++,
                            UserFlags = 0,
                        };

                        // If no Wiegand format is cached, the credential is saved without card
                        // data. Its SiteCode is then null, and CardNumber is null because Encrypt
                        // returns null for null text.
                        SupportFormat supportFormat = CachedManager.Instance.GetCardFormatInfo(CardTechnology.Wiegand);
                        if (supportFormat != null)
                        {
                            credentialInfo.CardInfo = new CardInfo();
                            // The upper bounds of Random.Next are exclusive, so site codes range
                            // from 1 to 2046 and card numbers from 1 to 65534.
                            credentialInfo.CardInfo.SiteCode = rand.Next(1, 2047);
                            credentialInfo.CardInfo.CardNumber = rand.Next(1, 65535);
                            credentialInfo.RawCardData = CardFormatHelper.CalcRawCardData(credentialInfo.CardInfo, supportFormat);
                        }

                        AddNewUserCredential(context, credentialInfo);
                        Console.WriteLine("Added cardholder: {0}", user.PanelUserName);
                    }
                });

            }
        }

        static IList<int> GetDepartments(quadavanDbContext context)
        {
            return context.Departments.Where(d => d.TenantId == null).Select(d=>d.Id).ToList();
        }

        /// <summary>
        /// Picks door group 1–31 and access group 3 for the master user, otherwise 11–14, with
        /// floor group 0. It reuses the controller's group with that key if one exists, or else
        /// saves a new one and returns its generated id.
        /// </summary>
        static int CreateRandomPAG(quadavanDbContext context, int controllerId, bool masterUser)
        {
            Random rand = new Random();
            int dgNo = rand.Next(1, 32);
            int fgNo = 0;
            int agNo = masterUser ? 3 : rand.Next(11, 15);    // - there is only 4 AccessGroups created
            var pagKey = TcUtility.GetPanelAccessGroup(dgNo, agNo, fgNo);
            int pagId = -1;
            
            var pag = context.ControllerAccessGroups.FirstOrDefault(x => x.MELLALIOUniqueKey == pagKey && x.ControllerId == controllerId);
            if (pag == null)
            {
                // Add new PAG
                string pagName = dgNo == 0 ? string.Empty : $"DG{dgNo}";
                // The name joins the parts with "+". For example, dgNo 5 and agNo 12 give
                // "DG5+AG12". Here dgNo is never 0 and fgNo is always 0, so no FG part is added.
                if (agNo > 0)
                {
                    if (string.IsNullOrEmpty(pagName))
                        pagName += $"AG{agNo}";//No DG, No Prefix
                    else pagName += $"+AG{agNo}";
                }

                if (fgNo > 0)
                {
                    if (string.IsNullOrEmpty(pagName))
                        pagName += $"FG{fgNo}";
                    else pagName += $"+FG{fgNo}";
                }

                var accessGroup = new ControllerAccessGroup() { MELLALIOUniqueKey = pagKey, ControllerId = controllerId, CreationTime= DateTime.Now, Name = pagName};
                context.Add(accessGroup);
                context.SaveChanges();

                pagId = accessGroup.Id;
            }
            else
            {
                pagId = pag.Id;
            }

            return pagId;
        }

        /// <summary>
        /// The card number is stored through CryptoPrivate.Encrypt, that is, Base64 text encrypted
        /// with the EncryptionKeyConfigEnv key. The return value is the number of rows written.
        /// </summary>
        static int AddNewUserCredential(quadavanDbContext context, EntityCardInfo userInfo)
        {
            // Save UserInfo to DB
            var credential = new WmsCredential
            {
                CreationTime = DateTime.Now,
                CardHolderId = userInfo.UserId,
                TenantId = userInfo.TenantId,
                Status = CredentialStatus.Valid,
                Flags = userInfo.UserFlags,
                RawData = userInfo.RawCardData,
                SiteCode = userInfo.CardInfo?.SiteCode,
                CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString()),
            };

            context.Credentials.Add(credential);

            return context.SaveChanges();

        }
    }
}
