/*
 * Turns one stored message per call into an exported .bix file for each owner, or into a single
 * file when it has no owners. ProcessMessageSource reads the row's id, compression flag and item
 * type. InitMessage loads the message's addresses, owners and tags through prepared SQL commands.
 * The raw body comes from a .bix/.bin file tree or from a binary column, and is unzipped into
 * emlStream. ProcessEMLSource reads the headers and fills ownersToExport or mimeLandetroBCC.
 * ExportToBix has UpdateStreamMessage put these headers before the body, gzips it again when the
 * source was gzipped, and writes it through ENStream. Instance state is reused, so each message
 * must go through ProcessMessageSource in full.
 */
using System;
using System.IO;
using System.IO.Compression;  
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;

using BradaTro.Utilities;
using BradaTro.Utilities.MailSplit;
using BradaTro.Ada.DE;

namespace ExportSQLRawDataTool
{
	/// <summary>
	/// Holds the state of one message at a time. The collections are cleared and reloaded for each
	/// message, while adUsers and the output folder stay fixed for the instance's life.
	/// </summary>
	public class MessageSource : IDisposable
	{
		const string CAT = "MessageSource";
		int messageId;
		/// <summary>
		/// Uncompressed MIME content of the current message, positioned at 0 after loading; each
		/// export rewinds it and copies it in full.
		/// </summary>
		Stream emlStream;
		/// <summary>
		/// Directory users keyed by database user id, used only to look up an owner's email; may be
		/// null.
		/// </summary>
		Dictionary<int, MAUser> adUsers;
		/// <summary>
		/// Owners that each get their own export file, keyed by email; filled only by
		/// AddLandeTroExportOwnersToEmlStream.
		/// </summary>
		Dictionary<string, MAUser> ownersToExport;
		/// <summary>
		/// Database recipients keyed by lower-cased email, so a repeated address keeps its last
		/// row; AddLandeTroBCCToEmlStream removes entries that appear in the headers.
		/// </summary>
		Dictionary<string, MessageAddress> dbAddresses = new Dictionary<string, MessageAddress>();
		/// <summary>
		/// Every recipient row in read order, duplicates included, with its type; owner detection
		/// looks for type 5 rows here.
		/// </summary>
		List<MessageAddress> dbAllAddresses = new List<MessageAddress>();
		/// <summary>
		/// Database owners that have an email, keyed by lower-cased email.
		/// </summary>
		Dictionary<string, MAUser> dbUsers = new Dictionary<string, MAUser>();		
		string destinationFolder;
		List<MessageTag> manualTags;
		/// <summary>
		/// Taken from the row; decides both whether the source is gunzipped on load and whether the
		/// export is gzipped again.
		/// </summary>
		bool isCompressedData;
		/// <summary>
		/// Item type from the row; values 5 and 3 select the folder header written in
		/// UpdateStreamMessage.
		/// </summary>
		int itemType;
		/// <summary>
		/// Filled by AddLandeTroBCCToEmlStream; ProcessEMLSource clears it for each message.
		/// </summary>
		string mimeLandetroBCC = "";
		DatabaseConfiguration configuration;

		/// <summary>
		/// path is the folder that receives the .bix files; ldapUsers supplies owner emails by user
		/// id.
		/// </summary>
		public MessageSource(string path, Dictionary<int, MAUser> ldapUsers, DatabaseConfiguration configuration)
		{
			destinationFolder = path;
			this.configuration = configuration;
			adUsers = ldapUsers;
			ownersToExport = new Dictionary<string, MAUser>();
			manualTags = new List<MessageTag>();
		}
			
		public int MessageId 
		{
			set {messageId = value;}
			get {return messageId;}
		}

		/// <summary>
		/// True when the message has at least one tag row, which sends it to owner export even
		/// without BCC headers.
		/// </summary>
		bool IsManuallyArchived
		{			
			get
			{
				return (manualTags.Count > 0);
			}
		}

		#region Main functions
		/// <summary>
		/// Returns false when the file-tree source is missing or an export writes zero bytes. The
		/// result is combined with &amp;=, so one failed owner export marks the whole message as
		/// failed while the other owners' files are still written.
		/// </summary>
		public bool ProcessMessageSource(PreparedStatements statements, SqlDataReader dr, MessageDbColumns columns)
		{
			bool result = true;
			messageId = dr.GetInt32(columns.IdPos);
			isCompressedData = dr.GetBoolean(columns.CompressedPos);
			itemType = dr.GetInt16(columns.ItemTypePos);
			Trace.WriteLine("", CAT);
			Trace.WriteLine(String.Format("ProcessMessageSource: for message {0}, compressed={1} ... ", messageId, isCompressedData), CAT);
			
			// Addresses, owners and tags must all be loaded before ProcessEMLSource reads them.
			InitMessage(statements);
			
			// The file-tree path reports failure through its return value; the SQL path leaves
			// result true.
			if (configuration.ActiveSQLFSType)
			{
				result &= LoadSourceDataStreamFromFS(configuration.SQLFSFolder);
			}
			else
			{
				using (Stream sourceData = LoadSQLSource(statements))
				{
					if (sourceData != null)
					{
						LoadSourceDataStreamFromSQL(sourceData);
					}
				}
			}

			if (result)
			{
				Trace.WriteLine(String.Format("ProcessMessageSource: source stream opened, length {0}", emlStream.Length), CAT);
				ProcessEMLSource();

				// With several owners, each gets one file named id-0, id-1 and so on in dictionary
				// order; message 42 with two owners gives 42-0.bix and 42-1.bix.
				if (ownersToExport.Count > 0 || this.IsManuallyArchived)
				{
					if (ownersToExport.Count > 1)
					{
						int index = 0;
						foreach(KeyValuePair<string, MAUser> owner in ownersToExport)
						{
							result &= ExportToBix(destinationFolder, owner.Value, String.Format("{0}-{1}", messageId, index++));
							Trace.WriteLine(String.Format("Processing message {0} (owners {2})compressed={1}, succeeded", messageId, isCompressedData, owner.Value.Email), CAT);
						}
					}
					else
					{
						// An empty MAUser gets no owner or folder header, so a manually archived
						// message without owners is exported without them.
						MAUser user = new MAUser();
						if (ownersToExport.Count == 1)
						{
							user = ownersToExport.First().Value;
							Trace.WriteLine(String.Format("Processing message {0} (owner {2})compressed={1}, succeeded", messageId, isCompressedData, user.Email), CAT);
						}
						else
						{
							Trace.WriteLine(String.Format("No owners found for manually archived message {0} compressed={1}, succeeded", messageId, isCompressedData), CAT);
						}
						result &= ExportToBix(destinationFolder, user, String.Format("{0}", messageId));
					}
				}
				else
				{
					// No owners and no tags: one file named by the id, with the x-landetro-bcc
					// line only if ProcessEMLSource built one.
					result &= ExportToBix(destinationFolder, new MAUser(), String.Format("{0}", messageId));
					Trace.WriteLine(String.Format("Processing message {0} compressed={1}, succeeded", messageId, isCompressedData), CAT);
				}
			}
			else
			{
				Trace.WriteLine(String.Format("Error: ProcessMessageSource: failed to open source stream, {0}", messageId), CAT);
			}

			return result;
		}

		void LoadSourceDataStreamFromSQL(Stream data)
		{
			// Transform raw data to MIME form
			emlStream = TransformToEML(data);
		}

		/// <summary>
		/// Builds the path from the id (see UnpackMessageIdToPath) and prefers the .bix file, which
		/// is decoded through ENStream before unzipping; a .bin file is unzipped directly. Returns
		/// false when neither exists and leaves emlStream as it was.
		/// </summary>
		bool LoadSourceDataStreamFromFS(string SQLFSPath)
		{
			bool result = false;
			string messageFileBase = Path.Combine(SQLFSPath, UnpackMessageIdToPath());
			if (System.IO.File.Exists(messageFileBase + ".bix"))
			{
				using (FileStream fsStream = new FileStream(messageFileBase + ".bix", FileMode.Open, FileAccess.Read))
				{
					using (Stream decodedStream = CreateDecodedStream(fsStream))
					{
						// CreateDecodedStream returns its buffer positioned at the end, so it is
						// rewound before TransformToEML reads it.
						decodedStream.Seek(0, SeekOrigin.Begin);						
						emlStream = TransformToEML(decodedStream);
					}
				}
				result = true;
			}
			else if (System.IO.File.Exists(messageFileBase + ".bin"))
			{
				//  Should never get here ?
				Trace.WriteLine(String.Format("Warning: LoadSourceDataStreamFromFS failed to open file: {0}", messageFileBase + ".bix"), CAT);
				using (FileStream fsStream = new FileStream(messageFileBase + ".bin", FileMode.Open, FileAccess.Read))
				{
					emlStream = TransformToEML(fsStream);
				}
				result = true;
			}
			if (result)
			{
				// Go at the beginning of the stream
				emlStream.Seek(0, SeekOrigin.Begin);
			}

			return result;
		}

		Dictionary<string,string> CreateMimeDictionaryFromStream()
		{
			string[] headerLines;
			MailSplitter splitter = null;
			try
			{
				splitter = new MailSplitter(emlStream);
				headerLines = splitter.Headers.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);  
			}
			finally
			{
				if (splitter != null)
				{
					splitter.Close();
				}
			}

			Dictionary<string, string> mimeDictionary = new Dictionary<string, string> ();
			for (int i=0; i<headerLines.Length;i++)
			{
				string line = headerLines[i];
				int pos = line.IndexOf(':');
				if (pos != -1)
				{
					string key = line.Substring(0, pos).ToLower();
					string value = line.Substring(pos+1);
					mimeDictionary[key] = value;
				}
			}
			return mimeDictionary;
		}

		/// <summary>
		/// Rewinds emlStream because a message with several owners is exported several times from
		/// the same content. A file is written only when UpdateStreamMessage produced bytes, and
		/// success means the encoded file is not empty.
		/// </summary>
		bool ExportToBix(string destinationPath, MAUser exportOwner, string messageFileName)
		{
			bool result = false;
			if (emlStream != null)
			{
				emlStream.Seek(0, SeekOrigin.Begin);
				// Write in destination storage
				using (MemoryStream sourceStreamMime = new MemoryStream(1024))
				{
					if (UpdateStreamMessage(sourceStreamMime, exportOwner) > 0)
					{	
						sourceStreamMime.Seek(0, SeekOrigin.Begin);
						using (MemoryStream compressedStream = ApplyCompressionToStream(sourceStreamMime))
						{
							compressedStream.Seek(0, SeekOrigin.Begin);
							long messageWrittenSize = EncodeAndSaveToDestination(compressedStream, messageFileName);	
							Trace.WriteLine(String.Format("ExportToBix - saved {0} bytes to message ", messageWrittenSize), CAT);
							result = (messageWrittenSize > 0);
						}
					}
					else
					{
						Trace.WriteLine("Error: ExportToBix failed transfer to destination stream ", CAT);
					}
				}
			}

			return result;
		}
		#endregion Main functions
			
		#region EML functions
		/// <summary>
		/// Decides which extra headers will be written: owners with a BCC flag when the message
		/// already names BCC recipients or is manually archived, otherwise a x-landetro-bcc line
		/// built from database recipients missing from the headers.
		/// </summary>
		string ProcessEMLSource() 
		{
			// The returned text only feeds the trace log; ProcessMessageSource ignores it.
			string result = "";
			// Owners and the BCC line of a previous message on this instance do not carry over.
			ownersToExport.Clear();
			mimeLandetroBCC = "";

			Dictionary<string,string> mimeDictionary = CreateMimeDictionaryFromStream();
			// When BCC recipients are already named, owners are taken from the database unless an
			// owner header is present; with an owner header, neither ownersToExport nor
			// mimeLandetroBCC is filled.
			if ( (mimeDictionary.ContainsKey("bcc") && mimeDictionary["bcc"].Trim().Length > 0) || 
				(mimeDictionary.ContainsKey("x-landetro-bcc") && mimeDictionary["x-landetro-bcc"].Trim().Length > 0))
			{
				// Checks presence only, so an empty bcc header still wins over a filled
				// x-landetro-bcc one in the log text.
				if (mimeDictionary.ContainsKey("bcc"))
				{
					result = String.Format("message {0} has BCC: {1}", this.MessageId, mimeDictionary["bcc"].Trim());
				}
				else if (mimeDictionary.ContainsKey("x-landetro-bcc")) 
				{
					result = String.Format("message {0} has x-landetro-bcc: {1}", this.MessageId, mimeDictionary["x-landetro-bcc"].Trim());
				}

				if (mimeDictionary.ContainsKey("x-owner")  && mimeDictionary["x-owner"].Trim().Length > 0)
				{
					result +=  String.Format("and Landetro Owner: {0}", mimeDictionary["x-owner"].Trim());
				}
				else if ( mimeDictionary.ContainsKey("x-landetro-owner")  && mimeDictionary["x-landetro-owner"].Trim().Length > 0)
				{ 
					result +=  String.Format("and Landetro Owner(x-landetro-owner): {0}", mimeDictionary["x-landetro-owner"].Trim());

				} else {
					
					// extract from database
					AddLandeTroExportOwnersToEmlStream();
				}
			}
			else if (this.IsManuallyArchived) 
			{
				// A manually archived message without BCC headers also gets per-owner export with
				// BCC flags.
				result += String.Format("message {0} is manualArchived", messageId);
				AddLandeTroExportOwnersToEmlStream();
			}
			else
				// No CC nor BCC found, add either CC/BCC fields with recipients extracted from database
			{
				// Plain messages: the database recipients missing from the headers become one
				// x-landetro-bcc line.
				if (!AddLandeTroBCCToEmlStream(mimeDictionary))
				{
					result += String.Format("no address for Landetro-bcc mime, on message {0}", messageId);
				}
			}

			if (!String.IsNullOrWhiteSpace(result))
			{
				Trace.WriteLine(result, CAT);
			}

			return result;
		}
		#endregion EML functions

		#region Database utilities
		/// <summary>
		/// Must run before the source is processed, since ProcessEMLSource and UpdateStreamMessage
		/// read the collections these loaders fill.
		/// </summary>
		void InitMessage(PreparedStatements statements)
		{
			LoadDBAddresses(statements);
			LoadDBOwners(statements);
			LoadTags(statements);
		}
		/// <summary>
		/// Reads the ENStream wrapper around fileStream in 1024-byte chunks until a read returns 0;
		/// the last, zero-length read writes nothing. The returned MemoryStream is left at its end.
		/// </summary>
		Stream CreateDecodedStream(Stream fileStream)
		{
			Stream decodedMemoryStream = new MemoryStream(1024);
			using (Stream encodedStream = new ENStream(fileStream, true))
			{
				// Create a second memorystream that would containt the decoded mime
				byte[] buffer = new byte[1024];
				int dataRead;
				do 
				{
					dataRead = encodedStream.Read(buffer, 0, buffer.Length);
					decodedMemoryStream.Write(buffer, 0, dataRead);
				} while (dataRead > 0);
			}
			return decodedMemoryStream;
		}

		/// <summary>
		/// Splits the decimal id into a 5-digit folder, a 3-digit subfolder and the remaining
		/// digits as the file base name; id 123456789 gives "12345\678\9". The id needs at least
		/// eight digits.
		/// </summary>
		string UnpackMessageIdToPath()
		{
			string strId = String.Format("{0}", MessageId);
			return strId.Substring(0,5) + "\\" + strId.Substring(5,3) + "\\" + strId.Substring(8);
		}

		/// <summary>
		/// Every tag row counts; IsManuallyArchived only checks that at least one was found, not
		/// the names or values.
		/// </summary>
		void LoadTags(PreparedStatements statements)
		{
			SqlCommand tagsCommand = statements.TagsCommand;
			tagsCommand.Parameters[0].Value = MessageId;
			manualTags.Clear();
			using (SqlDataReader dr = tagsCommand.ExecuteReader())
			{
				while (dr.Read())
				{
					MessageTag tag = new MessageTag();
					tag.TagName = ReaderUtils.ReadString(dr, "tagName");
					tag.TagValue = ReaderUtils.ReadString(dr, "tagValue");
					Trace.WriteLine(String.Format("LoadTags: Tag name {0}, value {1} ", tag.TagName, tag.TagValue), CAT);
					manualTags.Add(tag);
				}
			}
			Trace.WriteLine(String.Format("LoadTags: on message {0} found {1} tags ", messageId, manualTags.Count), CAT);
		}

		/// <summary>
		/// Expects the command to return a row whose first column holds the binary source; the
		/// whole value is wrapped in a read-only MemoryStream.
		/// </summary>
		Stream LoadSQLSource(PreparedStatements statements)
		{
			Stream stream = null;
			int dataLength = 0;
			SqlCommand sourceCommand = statements.SourceCommand;
			sourceCommand.Parameters[0].Value = MessageId;

			Trace.WriteLine("LoadSQLSource (Before ExecuteReader)", CAT);
			using (SqlDataReader dr = sourceCommand.ExecuteReader())
			{
				Trace.WriteLine("LoadSQLSource (After ExecuteReader)", CAT);
				dr.Read();
				Trace.WriteLine("LoadSQLSource (After Read)", CAT);
				SqlBinary binaryLOB = dr.GetSqlBinary(0);
				dataLength = binaryLOB.Value.Length;
				stream = new MemoryStream(binaryLOB.Value, false);
				Trace.WriteLine("LoadSQLSource (Load in MemoryStream)", CAT);
			}
			Trace.WriteLine(String.Format("LoadSQLSource: loaded {0} bytes source data for message {1} ", dataLength, messageId), CAT);
			return stream;
		}

		/// <summary>
		/// An owner's email comes from adUsers by user id. Owners with no match or with an empty
		/// email are logged and left out of dbUsers.
		/// </summary>
		void LoadDBOwners(PreparedStatements statements) 
		{
			SqlCommand ownersCommand = statements.OwnersCommand;
			ownersCommand.Parameters[0].Value = MessageId;
			string ownersString = "";
			dbUsers.Clear();
			using (SqlDataReader dr = ownersCommand.ExecuteReader())
			{
				while (dr.Read())
				{
					MAUser user = new MAUser();
					user.UserId = ReaderUtils.ReadInt(dr, "usrId");
					user.LogonName = ReaderUtils.ReadString(dr, "userName");
					user.UserSID = ReaderUtils.ReadString(dr, "name");
					if(adUsers != null && adUsers.ContainsKey(user.UserId))
						user.Email = adUsers[user.UserId].Email;
					if (user.Email.Length > 0)
					{
						dbUsers[user.Email.ToLower()] = user;
						ownersString += user.Email + ", ";
					}
					else
						Trace.WriteLine(String.Format("Warning: LoadDBOwners, on message {0} no email was found for owner {1}({2})", messageId, user.UserId, user.LogonName), CAT);
				}
			}
			if (ownersString.Length > 2)
				ownersString = ownersString.Substring(0, ownersString.Length - 2);
			Trace.WriteLine(String.Format("LoadDBOwners: on message {0} found owners in database: {1}",messageId, ownersString), CAT);
		}

		/// <summary>
		/// Fills both recipient views from one query: dbAddresses for lookup and removal, and
		/// dbAllAddresses for the per-row types that AddLandeTroExportOwnersToEmlStream inspects.
		/// </summary>
		void LoadDBAddresses(PreparedStatements statements)
		{
			SqlCommand addressCommand = statements.AddressCommand;
			addressCommand.Parameters[0].Value = MessageId;
			string addressesString = "";
			dbAddresses.Clear();
			dbAllAddresses.Clear();
			using (SqlDataReader dr = addressCommand.ExecuteReader())
			{
				while (dr.Read())
				{
					MessageAddress address = new MessageAddress();
					address.Email = ReaderUtils.ReadString(dr,"email");
					address.Name = ReaderUtils.ReadString(dr,"name");
					address.Type = ReaderUtils.ReadByte(dr,"type");
					dbAddresses[address.Email.ToLower()] = address;
					dbAllAddresses.Add(address);
					addressesString += address.Email + ", ";
				}
			}
			if (addressesString.Length >2)
				addressesString = addressesString.Substring (0, addressesString.Length-2);
			Trace.WriteLine (String.Format("LoadDBAddresses: on message {0} found addresses in database: {1}",messageId, addressesString), CAT);
		}
		#endregion Database utilities

		#region Mime manupulation utilities
		/// <summary>
		/// Builds a x-landetro-bcc line from database addresses and owners that appear in no owner,
		/// to, from or cc header; returns false when nothing remains.
		/// </summary>
		bool AddLandeTroBCCToEmlStream(Dictionary<string,string> mimeDictionary) 
		{
			bool result = false;
			List<string> emailAddresses = new List<string>();
			if (mimeDictionary.ContainsKey("x-owner") && mimeDictionary["x-owner"].Trim().Length > 0)
			{
				string mimeLine = mimeDictionary["x-owner"].Trim();
				ExtractEmailsFromMimeLine(mimeLine, emailAddresses);
			}
			if (mimeDictionary.ContainsKey("x-landetro-owner") && mimeDictionary["x-landetro-owner"].Trim().Length > 0)
			{
				string mimeLine = mimeDictionary["x-landetro-owner"].Trim();
				ExtractEmailsFromMimeLine(mimeLine, emailAddresses);
			}
			if (mimeDictionary.ContainsKey("to") && mimeDictionary["to"].Trim().Length > 0)
			{
				string mimeLine = mimeDictionary["to"].Trim();
				ExtractEmailsFromMimeLine(mimeLine, emailAddresses);
			}
			if (mimeDictionary.ContainsKey("from") && mimeDictionary["from"].Trim().Length > 0)
			{
				string mimeLine = mimeDictionary["from"].Trim();
				ExtractEmailsFromMimeLine(mimeLine, emailAddresses);
			}
			if (mimeDictionary.ContainsKey("cc") && mimeDictionary["cc"].Trim().Length > 0)
			{
				string mimeLine = mimeDictionary["cc"].Trim();
				ExtractEmailsFromMimeLine(mimeLine, emailAddresses);
			}
				
			Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: Extracted {0} addresses from mime headers", emailAddresses.Count), CAT);

			// Filter-out mime addresses from DB recipient list
			for (int i=0; i<emailAddresses.Count; i++)
			{
				string emailAddress = emailAddresses[i];
				if (dbAddresses.ContainsKey(emailAddress))
				{
					dbAddresses.Remove(emailAddress);
					Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: removing email {0} from addresses", emailAddress), CAT);
				}
				if (dbUsers.ContainsKey(emailAddress))
				{
					dbUsers.Remove(emailAddress);
					Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: removing email {0} from users", emailAddress), CAT);
				}
			}

			// Addresses are added first, so a user sharing an address keeps the address row with
			// its display name.
			Dictionary<string, MessageAddress> finalRecipientList = new Dictionary<string, MessageAddress> ();
			// Add remaing addresses to finalRecipientList
			foreach (KeyValuePair<string,MessageAddress> address in dbAddresses)
			{
				if (!finalRecipientList.ContainsKey(address.Key))
				{
					finalRecipientList[address.Key] = address.Value;
					Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: add email '{0}' to x-landetro-bcc list", address.Key), CAT);
				}
			}

			// Add remaining users to finalRecipientList
			foreach (KeyValuePair<string,MAUser> user in dbUsers)
			{
				if (!finalRecipientList.ContainsKey(user.Key))
				{
					MessageAddress recipient = new MessageAddress();
					recipient.Email = user.Value.Email;
					finalRecipientList[user.Key] = recipient;
					Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: add email '{0}' to x-landetro-bcc list", user.Key), CAT);
				}
			}

			// Create string for BCC mime field
			string finalMimeBCCCommaList = "";
			foreach (KeyValuePair<string,MessageAddress> recipient in finalRecipientList)
			{
				string finalMimeBCCLine;
				if (recipient.Value.Name.Length > 0 && recipient.Value.Name != recipient.Value.Email)
				{
					finalMimeBCCLine = String.Format("\"{0}\" <{1}>", recipient.Value.Name, recipient.Value.Email);
				}
				else
				{
					finalMimeBCCLine = String.Format("{0}", recipient.Value.Email);
				}
				finalMimeBCCCommaList += finalMimeBCCLine + ", ";
			}

			result = false;
			if (finalMimeBCCCommaList.Length > 2)
			{
				// remove last comma
				finalMimeBCCCommaList = finalMimeBCCCommaList.Substring (0, finalMimeBCCCommaList.Length-2);
				// Holds the whole header line with its trailing newline, ready for
				// UpdateStreamMessage to write into every export of this message.
				mimeLandetroBCC = "x-landetro-bcc: " + finalMimeBCCCommaList;

				Trace.WriteLine (String.Format("AddLandeTroBCCToEmlStream: final BCC line: '{0}' ", mimeLandetroBCC), CAT);
				// Add final CRLF end to mime line
				mimeLandetroBCC += Environment.NewLine;
				result = true;
			}
			return result;
		}

		void ExtractEmailsFromMimeLine(string mimeLine, List<string> emailAddresses)
		{
			string[] emailsInMimeLine = mimeLine.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries); 
			foreach (string email in emailsInMimeLine)
			{
				string extractedEmail = "";

				// extract "email@address" from "emailName <email@address>"
				if (email.IndexOf("<") != -1)
				{
					int startPos = email.IndexOf ("<")+1;
					int endPos = email.IndexOf (">", startPos);
					if (endPos != -1)
					{
						extractedEmail = email.Substring (startPos, endPos-startPos);
						Trace.WriteLine ("ExtractEmailsFromMimeLine: Email name: " + extractedEmail, CAT);
					}
				}
				// extract "name" from ""name" <email@address>"
				if (email.IndexOf("\"") != -1)
				{
					int startPos = email.IndexOf ("\"")+1;
					int endPos = email.IndexOf ("\"", startPos);
					if (endPos != -1)
					{
						string friendlyName = email.Substring (startPos, endPos-startPos);
						Trace.WriteLine ("ExtractEmailsFromMimeLine: Friendly name: " + friendlyName, CAT);
						if (extractedEmail.Length == 0)
						{
							// no real email found, just a friendly name so far
							extractedEmail = email.Substring (endPos+1);
						}
					}
				}
				// a bare address has neither: "email@address"
				if (email.IndexOf("<") == -1 && email.IndexOf("\"") == -1)
				{
					extractedEmail = email;
				}

				// email address may have some spaces trim them out
				string finalEmailAdress = extractedEmail.Trim().ToLower();
				Trace.WriteLine ("ExtractEmailsFromMimeLine: Final email address: " + finalEmailAdress, CAT);
				bool alreadyInList = false;
				for (int emailIndex=0; emailIndex<emailAddresses.Count; emailIndex++)
				{
					if (emailAddresses[emailIndex].Equals (finalEmailAdress, StringComparison.OrdinalIgnoreCase))
					{
						alreadyInList = true;
						break;
					}
				}

				if (alreadyInList == false)
				{
					emailAddresses.Add (finalEmailAdress);
				}
			}
		}

		/// <summary>
		/// Merges two owner sources keyed by email: recipient rows of type 5 first, then database
		/// owners. A type 5 entry that matches a database owner only takes that owner's UserSID
		/// when it has none. Each owner with no recipient row of a type other than 5 for its
		/// address is then flagged IsBCC, so UpdateStreamMessage also writes an x-landetro-bcc
		/// header for it.
		/// </summary>
		void AddLandeTroExportOwnersToEmlStream()
		{
			ownersToExport.Clear();
			// first look in the recipients for AD group/users
			for (int i=0; i<dbAllAddresses.Count; i++)
			{
				MessageAddress ma = dbAllAddresses[i];
				if (ma.Type == 5)	// Recipient type is : Owner
				{
					MAUser user = new MAUser();
					user.Email = ma.Email;
					ownersToExport[user.Email] = user;
				}
			}
			// complete with the owners found in database
			foreach(KeyValuePair<string,MAUser> usr in dbUsers)
			{
				if (ownersToExport.ContainsKey(usr.Value.Email))
				{
					MAUser existingUser = ownersToExport[usr.Value.Email];
					if (existingUser.UserSID.Length == 0)
						existingUser.UserSID = usr.Value.UserSID;
				}
				else
					ownersToExport[usr.Value.Email] = usr.Value;
			}

			// Look if any users of owners list is a legitimate recipient
			foreach(KeyValuePair<string,MAUser> owner in ownersToExport.ToList())
			{
				bool isAnActualReciepient = false;
				// Compares the lower-cased address to the key, which MAUser.Email stores
				// lower-cased.
				foreach (MessageAddress ma in dbAllAddresses.FindAll(delegate(MessageAddress address) {return address.Email.ToLower() == owner.Key;}))
				{
					if (ma.Type != 5) //5 = owners
					{
						// A recipient with type 0 'user' or type 1 'cc' and no 'x-owner' mime field
						// hence was not an owner upon ingestion, so it is inside BCC
						isAnActualReciepient = true;
						break;
					}
				}
				if (isAnActualReciepient == false)
				{
					Trace.WriteLine (String.Format("AddLandeTroExportOwnersToEmlStream, owner {0} is a BCC type owner", owner.Value.Email), CAT);
					owner.Value.IsBCC = true;
				}
			}
		}

		/// <summary>
		/// Returns a new MemoryStream rewound to 0. The GZipStream is opened with leaveOpen, so
		/// disposing it leaves the caller's source open for its own using block.
		/// </summary>
		Stream TransformToEML(Stream sourceStream)
		{
			Stream uncompressedTo = new MemoryStream(1024);
			if (isCompressedData)
			{
				using (GZipStream uncompressed_streamGZ = new GZipStream(sourceStream, CompressionMode.Decompress, true))
				{	
					uncompressed_streamGZ.CopyTo(uncompressedTo);
				}
			}
			else
			{
				sourceStream.CopyTo(uncompressedTo);
			}
						
			uncompressedTo.Seek (0, SeekOrigin.Begin);
			return uncompressedTo; 
		}

		/// <summary>
		/// Writes the added headers before the original content, in this order: owner, its BCC line
		/// when flagged, a folder header for item types 5 and 3 when the owner has an email and
		/// SID, then mimeLandetroBCC. Returns the total length, headers plus content.
		/// </summary>
		long UpdateStreamMessage(Stream destinationStream, MAUser exportOwner)
		{
			// Add new headers
			if (exportOwner.Email.Length > 0)
			{
				byte[] landetroOwnerHeader = ReaderUtils.GetAnsiBytes("x-landetro-owner: " + exportOwner.Email + Environment.NewLine);
				destinationStream.Write(landetroOwnerHeader, 0, landetroOwnerHeader.Length); 	
				if (exportOwner.IsBCC)
				{
					byte[] landetroBCCHeader = ReaderUtils.GetAnsiBytes("x-landetro-bcc: " + exportOwner.Email + Environment.NewLine);
					destinationStream.Write(landetroBCCHeader, 0, landetroBCCHeader.Length); 	
				}
			}

			// Add x-landetro-folder header if needed
			if (itemType == 5 && exportOwner.Email.Length > 0) // FullMessageResource
			{
				if (exportOwner.UserSID.Length > 0)
				{
					byte[] landetroFolderHeader = ReaderUtils.GetAnsiBytes(CreateMimeFolderHeaderForFiles(exportOwner.UserSID));
					destinationStream.Write(landetroFolderHeader, 0, landetroFolderHeader.Length); 				
					Trace.WriteLine(String.Format("Save x-landetro-folder for archived file {0}", messageId), CAT);
				}
				else
				{
					Trace.WriteLine(String.Format("Error: missing UID for user {0}", exportOwner.Email), CAT);
				}
			}
			else if (itemType == 3 && exportOwner.Email.Length > 0 && exportOwner.UserSID.Length > 0)  // CalendarItemResource
			{
				byte[] landetroFolderHeader = ReaderUtils.GetAnsiBytes(CreateMimeFolderHeaderForCalendarItems(exportOwner.UserSID));
				destinationStream.Write(landetroFolderHeader, 0, landetroFolderHeader.Length); 				
				Trace.WriteLine(String.Format("Save x-landetro-folder for calendar item {0}", messageId), CAT);
			}
			if (mimeLandetroBCC.Length > 0)
			{
				byte[] landetroBCCHeader = ReaderUtils.GetAnsiBytes(mimeLandetroBCC);
				destinationStream.Write(landetroBCCHeader, 0, landetroBCCHeader.Length); 				
			}

			// Copies from emlStream's current position, which ExportToBix has set to 0.
			emlStream.CopyTo(destinationStream);
			destinationStream.Flush();
			return destinationStream.Length;

		}

		/// <summary>
		/// Trims leading '|', '\\' and spaces from each part, joins the parts with a tab and
		/// Base64-encodes the UTF-8 bytes; ("Files|Archive", "F_abc|") encodes "Files|Archive", a
		/// tab, then "F_abc|".
		/// </summary>
		private static String GetFolderPathBase64Encoded(string path1, string path2)
		{
			// Following new LANDETRO X-LANDETRO-Folder standard
			//  X-LANDETRO-Folder: Files\0Archive<Tab>F_{username}\0<Tab>
			//  X-LANDETRO-Folder: Calendar<Tab>C_{username}<Tab>
			String strFullPath = path1.TrimStart(new char[]{'|','\\',' '}) + '\t' + path2.TrimStart(new char[]{'|','\\',' '});
			// Encode opur header
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(strFullPath);
			return Convert.ToBase64String(bytes, 0, bytes.Length); 
		}
		string CreateMimeFolderHeaderForCalendarItems(string userGuid)
		{
			// Unlike the files header, this one is written as plain text with a literal tab.
			return "X-LANDETRO-Folder: Calendar" + '\t' + "C_" + userGuid + Environment.NewLine;
		}
		string CreateMimeFolderHeaderForFiles(string userGuid)
		{
			// Wraps the Base64 path in a UTF-8 "B" encoded word of the form =?UTF-8?B?...?=.
			return "X-LANDETRO-Folder: " + "=?UTF-8?B?" + GetFolderPathBase64Encoded("Files|Archive", "F_" + userGuid + '|') + "?=" 
				+ Environment.NewLine;
		}
		/// <summary>
		/// Mirrors TransformToEML: output is gzipped only when the source was. Disposing the
		/// GZipStream writes its last block, and leaveOpen keeps result usable afterwards. The
		/// stream is returned at its end, so ExportToBix rewinds it.
		/// </summary>
		MemoryStream ApplyCompressionToStream(Stream sourceStream)
		{
			MemoryStream result = new MemoryStream(1024);
			if (isCompressedData)
			{
				using (GZipStream compressedStream = new GZipStream(result, CompressionMode.Compress, true))
				{
					sourceStream.CopyTo(compressedStream);
				}
			}
			else
			{
				sourceStream.CopyTo(result);
			}			
			result.Flush();
			return result;
		}


		/// <summary>
		/// Creates or overwrites destinationFolder\name.bix and copies the stream through ENStream.
		/// The returned size is the file length after flushing, and ExportToBix reads 0 as failure.
		/// </summary>
		long EncodeAndSaveToDestination(Stream mimeStream, string messageFilename)
		{
			long returnedSize = 0;
			using (FileStream fsStream = System.IO.File.Create(destinationFolder + @"\" + messageFilename + ".bix"))
			{
				Stream encodedStream = new ENStream(fsStream, true);
				mimeStream.CopyTo(encodedStream);

				encodedStream.Flush();
				returnedSize = fsStream.Length;
				fsStream.Flush();
			}
			return returnedSize;
		}
		#endregion Mime manupulation utilities

		#region IDisposable functions
		/// <summary>
		/// Releases only emlStream; the SQL commands belong to the caller, and the readers are
		/// closed by their own using blocks.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (emlStream != null)
			{
				emlStream.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion IDisposable functions

	}
}
