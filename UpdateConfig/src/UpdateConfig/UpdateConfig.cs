using System;
using System.IO;
using System.Collections;

using System.Data;
using System.Data.SqlClient;

using System.Runtime.Serialization.Formatters.Soap;

namespace UpdateConfig
{
	/// <summary>
	/// One-off tool. In every VirtualService row whose Config holds GlobalChangeIPNotification as
	/// true, it sets that item to false.
	/// </summary>
	class UpdateConfig
	{
			[STAThread]
			static void Main(string[] args)
			{
				Hashtable oldconfig = new Hashtable();
				Hashtable newconfig = new Hashtable();
				
				string table, primarykey, field;
				
				// specify what config and what items in config to modify

				table = "VirtualService";
				primarykey = "VirtualServiceID";
				field = "Config";

				// Data Access Object is a custom library
				// to talk to the proper database used
				// to access data on a per table basis
				//
				// In this case, we only really have one table
				// but it could be easily modified to use multiple
				// tables

				DB db = new DB();

				try
				{
					// Each step only prints its error and the next step still runs. If reading
					// fails, newconfig stays empty and nothing is written.
					oldconfig = db.GetData(table, primarykey, field);
				}
				catch(Exception e)
				{
				  System.Console.WriteLine("Error: " + e.Message);
				}
				
				// ProcessConfig is a function defined in this class.
				// It will go through the hashtable passed in and
				// look for and replace Bool values passed as the
				// configitem in SOAP format

				try
				{
					newconfig = ProcessConfig(oldconfig, "GlobalChangeIPNotification", "false");
				}
				catch(Exception e)
				{
				  System.Console.WriteLine("Error while processing config: " + e.Message);
				}

				try
				{
					db.SetData(table, primarykey, field, newconfig);
				}
				catch(Exception e)
				{
				  System.Console.WriteLine("Erro while updating config: " + e.Message);
				}
			}

			/// <summary>
			/// Returns only the rows whose value changed, so SetData touches just those. Rows
			/// without the item, or already at the new value, are left out.
			/// </summary>
			static Hashtable ProcessConfig (Hashtable ht, string configitem, string newvalue)
				{
					// this method will process what it gets passed and
					// return a new hashtable in SOAP format

					Hashtable h = new Hashtable();

					foreach(string key in ht.Keys)
					{
						string strnewSOAP;
						bool f;
						// Convert.ToBoolean accepts "true" or "false" in any case; other text
						// throws FormatException.
						ModifySOAP_Bool(ht[key].ToString(), configitem, Convert.ToBoolean(newvalue), out strnewSOAP, out f);
						if (f == true)
							{
								h.Add(key, strnewSOAP);
							}

						// f is set to true if the value was changed

						// if we have multiple values to change, we could
						// either call ModifySOAP_Bool multiple times,
						// or we could process all the values we want to
						// change in one pass

					}

				return h;
			}

			// we can add more methods to change different values in virtual
			// service config and they may operate on other data types

			static void ModifySOAP_Bool(string strSOAP, string configitem, bool newvalue,
				out string strnewSOAP, out bool updated)
			{
				// this method changes a Bool value in SOAP format

				// we need this to deserialize the SOAP data

				Hashtable myht = new Hashtable();

				SoapFormatter formatter = new SoapFormatter();

				byte[] strSOAParr = System.Text.Encoding.UTF8.GetBytes(strSOAP);

				MemoryStream stream = new MemoryStream(strSOAParr);
				// The stored text must be a SOAP-serialized DictionaryEntry[]; any other shape
				// fails the cast that follows.
				Object result = formatter.Deserialize(stream);

				// create an array for SOAP data

				System.Collections.DictionaryEntry[] SOAPdata = (DictionaryEntry[])result;

				// move SOAP data over into a Hashtable



				foreach (DictionaryEntry de in SOAPdata) 
				{
					myht[de.Key] = de.Value;
				}


				// do the processing

				if (myht[configitem] != null)
				{
					// The unboxing cast throws if the stored item is not a bool.
					if ((bool)myht[configitem] != newvalue)
					{
						myht[configitem] = newvalue;

						// we update Boolean in 'ht'
						// transform Hashtable back to
						// SOAP and do the update in the database

						DictionaryEntry[] e = (DictionaryEntry[])(new ArrayList(myht).ToArray(typeof(DictionaryEntry)));
						Object dict = e;

						MemoryStream out_stream = new MemoryStream();

						// in order to prevent serialization exception
						// when the ht is empty just create a new serialization
						// for the empty container instead of serializing the
						// container itself

						if (dict == null)
						{
							formatter.Serialize(out_stream,new object());
						}
						else
						{
							formatter.Serialize(out_stream, dict);
						}

						// GetBuffer returns the whole internal buffer, and Capacity can exceed the
						// written length. The unused bytes decode to '\0', which the next line
						// trims.
						string thisstring = System.Text.Encoding.UTF8.GetString(out_stream.GetBuffer(), 0, out_stream.Capacity);

						strnewSOAP = thisstring.TrimEnd(new char[] { '\0'	});

						updated = true;
						return;
					}
					else
					{
						strnewSOAP = strSOAP;
						updated = false;
					}
				}
				else
				{
					strnewSOAP = strSOAP;
					updated = false;
				}
			}
	}
}
