/*
 * Console test helpers for the panel communications service: seeding the database with cardholders
 * read from a CSV file, and driving panels, IPC queues and crypto helpers by hand.
 * GenerateRamdomCardholders reads UserCsv rows and saves a CardHolder for each. It links the
 * cardholder through a MELLALIOMap to a controller access group that CreateRandomPAG finds or
 * creates, then stores a credential through AddNewUserCredential. SaveChanges runs after each
 * insert so the generated id is ready for the next step. SomeTest and TestProgram hold small entry
 * points that pass parsed strings to service clients, and TestProgram owns a static timer that
 * keeps re-arming itself to switch comms on and off.
 */
using Abp.Dependency;
using Castle.MicroKernel.Registration;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using NUglify.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using quadavan.Core.Access;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Configuration;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.Host
{
    /// <summary>
    /// One CSV row; CsvHelper matches the header names to these lowercase property names.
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
	};

	/// <summary>
	/// Adds the ids needed to save a credential to the card, PIN and flag fields inherited from
	/// UserUploadInfo.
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
		/// <summary>
		/// Inserts one cardholder per CSV row for the controller taken from uid; a non-null count
		/// keeps only the last count rows of the file.
		/// </summary>
		public static void GenerateRamdomCardholders(string csvFile, string uid, int? count)
        {
			int controllerId = UidHelper.GetControllerId(uid);
			using (var reader = new StreamReader(csvFile))
			using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
			{
				IEnumerable<UserCsv> records = count == null ? csv.GetRecords<UserCsv>() : csv.GetRecords<UserCsv>().TakeLast(count.Value);

				var dbContext = quadavanServiceDbContext.CreateDbContext();

				int userNo=1;		
				var rand = new Random();
				int? tenantId = null;
				var device = dbContext.Devices.FirstOrDefault(x => x.Id == controllerId);
				// The tenant comes from the controller's device row and stays null when no such
				// device exists.
				if (device != null) tenantId = device.TenantId;

				// Needs at least one department with no tenant, because with an empty list
				// rand.Next(0, 0) returns 0 and ElementAt(0) throws.
				var departments = GetDepartments(dbContext);
				records.ForEach(userInfo =>
				{
					string pName = $"{userInfo.last_name} {userInfo.first_name}";
					// Example: "Smithson Alexander" (18 characters) is cut to "Smithson Alexand".
					if (pName.Length > 16) pName = pName.Substring(0, 16);
					
					// userNo only advances after a cardholder is saved, so the 50th saved row
					// becomes the master user, with a fixed PIN and access group 3.
					bool isMasterUser = userNo == 50;
                    int index = rand.Next(0, departments.Count);
                    var cardholder = new CardHolder
					{
						CreationTime = System.DateTime.Now,
						FirstName = userInfo.first_name,
						LastName = userInfo.last_name,
						Email = userInfo.email,
						PanelUserName = isMasterUser ? "Master Tecom" : pName,
						DepartmentId = departments.ElementAt(index)
					};
					
					dbContext.CardHolders.Add(cardholder);
					// Saving here fills cardholder.Id, which the map and the credential below both
					// need.
					int numChanges = dbContext.SaveChanges();
					if (numChanges > 0)
                    {
						// add card
						int userId = cardholder.Id;
						int mellalioId = CreateRandomPAG(dbContext, controllerId, isMasterUser);
						var mellalioMap = new MELLALIOMap { MELLALIOId = mellalioId, PrimaryId = userId, MapType = MELLALIOMapType.Cardholder };
						dbContext.MELLALIOMaps.Add(mellalioMap);
						dbContext.SaveChanges();

						var entityInfo = new EntityCardInfo
						{
							UserPin = isMasterUser? CryptoPrivate.EncryptCredential("4346") : null,
							UserId = userId,
							UserNumber = userNo ++,
							ControllerId = controllerId,
							TenantId = tenantId,
							UserFlags = 0x00,
						};
						// With no card format 1, CardInfo and RawCardData stay unset and the
						// credential is saved without card data.
						var cardFormat = CachedManager.Instance.GetCardFormatInfo(1);
						if (cardFormat != null)
                        {
							entityInfo.CardInfo = new CardInfo();
							// Next's upper bound is exclusive, so site codes fall in 1..2046 and
							// card numbers in 1..65534.
							entityInfo.CardInfo.SiteCode = (uint)rand.Next(1,2047);
							entityInfo.CardInfo.CardNumber = (uint)rand.Next(1, 65535);
							entityInfo.RawCardData = CardFormatHelper.CalcRawCardData(entityInfo.CardInfo, cardFormat);
						}
						AddNewUserCredential(dbContext, entityInfo);
						Console.WriteLine("Added cardholder: {0}", cardholder.PanelUserName);
					}
				});
			}
		}

		/// <summary>
		/// Returns the ids of departments with no tenant; these are the only departments the
		/// generator assigns.
		/// </summary>
		private static IList<int> GetDepartments(quadavanDbContext context)
		{
			var query = from d in context.Departments
						where d.TenantId == null
						select d.Id;
			return query.ToList();

		}

		/// <summary>
		/// Picks door group 1..31 and floor group 1..31 at random, plus access group 3 for a master
		/// user or 11..14 otherwise, then returns the id of the controller access group for that
		/// combination.
		/// </summary>
		private static int CreateRandomPAG(quadavanDbContext context, int controllerId, bool masterUser)
        {
			var rand = new Random();
			int doorId = rand.Next(1, 32);
			int floorId = rand.Next(1, 32);
			int accessGroupId = masterUser ? 3 : rand.Next(11, 15);

			// Lookup exist Pag
			long pagKey = TcUtility.GetPanelAccessGroup(doorId, accessGroupId, floorId);
			int id = -1;
			// An existing group with the same packed key on the same controller is reused rather
			// than duplicated.
			var pag = context.ControllerAccessGroups.FirstOrDefault( x=> x.MELLALIOUniqueKey == pagKey && x.ControllerId == controllerId);
			if (pag == null)
            {

				// Builds a readable name from the non-zero parts; for example door 5, access group
				// 12 and floor 7 give "DG5+AG12+FG7".
				string ruleName = doorId == 0 ? string.Empty : $"DG{doorId}";
				if (accessGroupId > 0)
				{
					if (string.IsNullOrEmpty(ruleName)) ruleName += $"AG{accessGroupId}";
					else ruleName += $"+AG{accessGroupId}";
				}

				if (floorId > 0)
				{
					if (string.IsNullOrEmpty(ruleName)) ruleName += $"FG{floorId}";
					else ruleName += $"+FG{floorId}";
				}

				var accessGroup = new ControllerAccessGroup
				{
					MELLALIOUniqueKey = pagKey,
					ControllerId = controllerId,
					CreationTime = System.DateTime.Now,
					Name = ruleName
				};
				context.Add(accessGroup);
				// Saving assigns accessGroup.Id, which is then returned.
				context.SaveChanges();
				id = accessGroup.Id;
			}
			else
			{
				id = pag.Id;
			}

			return id;
		}

		/// <summary>
		/// Saves one credential for the cardholder and returns the number of rows SaveChanges
		/// reported.
		/// </summary>
		private static int AddNewUserCredential(quadavanDbContext context, EntityCardInfo userInfo)
		{
			var credential = new WmsCredential
			{
				CreationTime = System.DateTime.Now,
				CardHolderId = userInfo.UserId,
				TenantId = userInfo.TenantId,
				Status = CredentialStatus.Normal,
				Flags = userInfo.UserFlags,
				RawData = userInfo.RawCardData,
				SiteCode = userInfo.CardInfo?.SiteCode,
				CardNumber = CryptoPrivate.Encrypt(userInfo.CardInfo?.CardNumber.ToString())
			};
			context.Credentials.Add(credential);
			int rowsAffected = context.SaveChanges();
			return rowsAffected;
		}
	} // end of class GenerateUserTestData

    class SomeTest
    {
        public static void TestParseEvent()
        {
			var args = new List<string>();
			args.Add("");
			args.Add("1");
			args.Add("");
			args.Add("3");
			args.Add("4");
			args.Add("5");
			// String.Format only uses the first three arguments, so this prints "Controller  - 1
			// Isolated by ".
			var formatted = String.Format(@"Controller {0} - {1} Isolated by {2}", args.ToArray());
			Console.WriteLine(formatted);
			ListRes(@"quadavan.ServiceCore.Shared.dll");
        }

		/// <summary>
		/// List assembly resource files in a DLL or EXE file.
		/// </summary>
		/// <param name="filename">A DLL or EXE file.</param>
		static void ListRes(string filename)
		{
			if (!File.Exists(filename))
			{
				Console.WriteLine("{0} does not exist.", filename);
				return;
			}

			// Load the .NET assembly.
			var asm = System.Reflection.Assembly.LoadFrom(filename);
			Console.WriteLine("File: {0}", filename);

			// Get a list of resource names from the manifest.
			string[] resNames = asm.GetManifestResourceNames();
			if (resNames.Length == 0) Console.WriteLine("   No resources found.");

			// Enumerate the resource names.
			foreach (string resName in resNames) Console.WriteLine("   Resource: {0}", resName.Replace(".resources", ""));

			Console.WriteLine();
		}

        /// <summary>
        /// Input "id,payload" sends payload to controller id once the distribution service returns
        /// its registration info; any other token count passes the first token to
        /// RetrieveDataFromPanel as a uid range.
        /// </summary>
        public static async void ProcessInputData(string data)
        {
			var rpcRouterClient = await quadavan.ServiceCore.Ipc.RmqIpcRequest.GetInstanceAsync("quadavan.ServiceDistribution", "quadavan.default", null);
			await rpcRouterClient.ConnectAsync();

			var tokens = data.Split(',');
			if (tokens.Length > 0)
            {
				if (tokens.Length == 2)
                {
					int id = Convert.ToInt32(tokens[0]);
					var response = await quadavan.ServiceCore.Api.ServiceDistributionClient.GetPanelRegisteredInfoAsync(id, false);
					if (response != null)
                    { 
						SendCommand(id, tokens[1]);
					}
                }
                else
                {
					RetrieveDataFromPanel(tokens[0]);
				}
            }
		}

		/// <summary>
		/// Sends data unchanged to the controller whose uid is built from id.
		/// </summary>
		static async void SendCommand(int id, string data)
        {
			IpcMsg<CommsMsg> msg = new IpcMsg<CommsMsg>((int)IpcMsgType.CommsRequestToPanel);
			msg.Body = new CommsMsg { ControllerId = id, Payload = data };

			string uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, id);
			await quadavan.ServiceCore.Api.PanelCommsServiceClient.SendDataAsync(uid, data);
		}

		static async void RetrieveDataFromPanel(string data)
        {
			string[] tokens = data.Split('-');
			string start = tokens[0];
			// "a-b" requests the range a to b; a single "a" requests a to a.
			string end = tokens.Length > 1 ? tokens[1] : start;
			await quadavan.ServiceCore.Api.PanelCommsServiceClient.RetrieveConfigRequestAsync(start, end);
		}

		/// <summary>
		/// Expects "command-deviceUid"; the number before the dash is cast to ConfigCommand and the
		/// message is serialized to JSON for the request queue.
		/// </summary>
		static async void SendDataToPanel(quadavan.ServiceCore.Ipc.IRmqIpcRequest rpc, int id, string data)
		{
			IpcMsg<SendConfigMsg> msg = new IpcMsg<SendConfigMsg>((int)IpcMsgType.SendDeviceConfig);
			string[] tokens = data.Split('-');
			int cmd = Convert.ToInt32(tokens[0]);
			string dev = tokens[1];
			msg.Body = new SendConfigMsg
			{
				ConfigCommand = (ConfigCommand)cmd,
				DeviceUid = dev
			};
			await rpc.SendRequestMessageAsync(JsonSerializer.Serialize(msg, (JsonSerializerOptions)null));
		}

		/// <summary>
		/// Loops without end: each pass publishes one change-of-state event with an empty
		/// EventInfoData for every TCP client panel, then waits for Enter.
		/// </summary>
		public static async Task TestEvents()
		{
			string panelList = await quadavan.ServiceCore.Api.DataServiceClient.GetPanelList(ControllerCommsType.TcpClient, true);
			var panels = JsonSerializer.Deserialize<List<PanelData>>(panelList, (JsonSerializerOptions)null);
			while (true)
			{
				foreach (var panel in panels)
				{
					var cosInfo = new EventCosInfo
					{
						DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, panel.Id),
						EventCode = EventCode.Undefined,
						ControllerId = panel.Id,
						EventInfoData = new EventInfoData()
					};
					var commsMsg = new CommsMsg
					{
						ControllerId = panel.Id,
						EventPriority = RawEventPriority.ChangeOfState,
						Payload = JsonSerializer.Serialize(cosInfo, (JsonSerializerOptions)null)
					};
					string message = JsonSerializer.Serialize(commsMsg, (JsonSerializerOptions)null);
					var publisher = await quadavan.ServiceCore.Ipc.RmqIpcPublish.GetInstanceAsync("quadavan.CosEvent", "quadavan.default", null);
					await publisher.ConnectAsync();
					await publisher?.PublishMessageAsync(message);
				}
				Console.ReadLine();
			}
		}
	}

	class TestProgram
    {
		static readonly AutoResetEvent _closingEvent = new AutoResetEvent(false);
		/// <summary>
		/// Due time 0 fires TestStartStopComms once, as soon as the static fields are initialized;
		/// period 0 means it only runs again when Change re-arms it.
		/// </summary>
		static System.Threading.Timer _timer = new System.Threading.Timer(TestStartStopComms, null, 0, 0);

		static void TestMain(string[] args)
		{
			int port = 13000;

			// Without an argument the port stays 13000; -1 only waits for Enter.
			if (args.Length == 0) port = 13000;
			else port = Convert.ToInt32(args[0]);

			if (port == -1)
			{
				Console.WriteLine(" Press [enter] to exit.");
				Console.ReadLine();
			}
			else
			{
				SomeTest.TestParseEvent();
				var tecomService = IocManager.Instance.Resolve<IPanelCommsService>();

				// RunAsync is not awaited; the thread then blocks on _closingEvent until Ctrl+C
				// sets it.
				tecomService.RunAsync();
				Console.WriteLine("Press Ctrl + C to cancel!");
				Console.CancelKeyPress += (s, a) =>
				{
					Console.WriteLine("Bye!");
					_closingEvent.Set();
				};
				_closingEvent.WaitOne();
			}
		}

		/// <summary>
		/// Uses a random 1..99, or the number parsed from state, to choose the action: odd starts
		/// comms, even stops them.
		/// </summary>
		static async void TestStartStopComms(object state)
        {
			var random = new Random();
			var number = random.Next(1, 100);
			if (null != state)
            {
				number = Convert.ToInt32(state as string);
            }

			if ((number & 0x1) > 0)
			{
				await quadavan.ServiceCore.Api.PanelCommsServiceClient.SendControlActionAsync(ControlCommand.StartComms2, "1.0.1", null);
			}
			else
			{
				await quadavan.ServiceCore.Api.PanelCommsServiceClient.SendControlActionAsync(ControlCommand.StopComms, "1.0.1", null);
			}

			// The timer is re-armed for number seconds unless number is 85; for example 7 sends
			// StartComms2 and fires again after 7000 ms.
			if ((number != 85) || (number == 2))
			{
				Console.WriteLine("Wait for next timer {0}", number);
				_timer.Change(number * 1000, 0);
			}
		}

		/// <summary>
		/// Empty input prints the RSA resource key; otherwise input is read as a device uid, IO
		/// module configs 1..255 of its controller are requested, and input is encrypted and
		/// decrypted again.
		/// </summary>
		static async void TestEncryption(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				string resKey = CryptoPrivate.GetResourceKey(CryptoHelper.PrivateKeyType.rsa_key);
				Console.WriteLine(resKey);
			}
			else
			{
				int controllerId = UidHelper.GetControllerId(input);
				string startUid = UidHelper.BuildDeviceUid(DeviceType.IOModule, controllerId, 1);
				string endUid = UidHelper.BuildDeviceUid(DeviceType.IOModule, controllerId, 255);
				await quadavan.ServiceCore.Api.PanelCommsServiceClient.RetrieveConfigRequestAsync(startUid, endUid);
				string cipher = CryptoPrivate.EncryptCredential(input);
				string pin = CryptoPrivate.DecryptCredential(ByteArrayUtils.ConvertHexStringToByteArray(cipher));
			}
		}

		private static async void TestCardFormatSupport(string input)
		{
			if (!string.IsNullOrEmpty(input))
			{
				var cardInfo = await CardFormatHelper.GetCardInfoAsync(input);
				Console.WriteLine("CardInfo: {0}, {1}, {2}", (CardTechnology)cardInfo.Technology, cardInfo.SiteCode, cardInfo.CardNumber);
			}
		}

		/// <summary>
		/// Sends input-many numbered requests one after another, waiting for each to finish before
		/// the next.
		/// </summary>
		static async void TestReportServiceWorker(string input)
		{
			int count = Convert.ToInt32(input);
			for (int i = 0; i < count; ++i)
			{
				var msg = $"request....{i + 1}";
				await quadavan.ServiceCore.Api.ReportServiceClient.TestReportWorkerAsync(msg);
				Console.WriteLine("Task sent {0}", msg);
			}
		}
	}
}
