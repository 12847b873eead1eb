/*
 * Runs an SQL script embedded in the assembly against a database whose connection string comes
 * from the local machine registry. Main gets the connection string, opens one connection and reads
 * the script line by line. It collects lines into a batch and runs each batch when a separator
 * line or the end of the script is reached.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;

namespace DBHotfixExecuter
{
	public class Program
	{
		static void Main(string[] args)
		{
			Console.WriteLine("Starting HotFix" + Environment.NewLine);

			using (SqlConnection databaseConnection = new SqlConnection())
			{
				Console.WriteLine("Get SQL Connection string");
				databaseConnection.ConnectionString = GetConnectionString();

				Console.Write("Opening database connection...");
				databaseConnection.Open();
				Console.WriteLine("done");

				string statement = string.Empty;

				using (SqlCommand sqlCommand = new SqlCommand())
				{
					sqlCommand.Connection = databaseConnection;
					// A timeout of zero removes the limit, so long batches are not cut off.
					sqlCommand.CommandTimeout = 0;

					Console.WriteLine("Loading SQL Statements");
					int statementCounter = 0;
					var assembly = System.Reflection.Assembly.GetExecutingAssembly();
					using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("DBHotfixExecuter.DatabaseScript.sql")))
					while (reader.Peek() >= 0 || statement.Trim() != string.Empty)
					{
						// Once the stream is exhausted and the batch is blank, the loop condition
						// fails and reading stops.
						var line = reader.ReadLine() ?? "GO";
						// Only a line that is exactly "GO" ends a batch; lowercase or indented
						// separators stay in the batch text. The end of the script ends the last batch.
						if (line == "GO")
						{
							Console.WriteLine(string.Format("Execute statement {0}", ++statementCounter));
							sqlCommand.CommandText = statement;
							// An exception here leaves Main before the success message, and
							// batches already run are not undone by this code.
							var rowsAffected = sqlCommand.ExecuteNonQuery();
							Console.WriteLine(string.Format("Rows affected: {0}", rowsAffected));
							statement = string.Empty;
							continue;
						}

						statement += line;
						// ReadLine strips line breaks, so they are added back to keep script lines
						// separate.
						statement += "\r\n";
					}
				}
			}

			Console.WriteLine("HotFix applied successfully!");
			Console.WriteLine("Press any key...");
			Console.ReadKey();
		}

		private static string GetConnectionString()
		{
			// The key is opened read-only, and a second key is tried if the first is absent.
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\VideoOS\\Server\\Common", RegistryKeyPermissionCheck.ReadSubTree);
			if (regKey == null)
			{
				regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Milestone\\XProtect Corporate Management Server\\Config", RegistryKeyPermissionCheck.ReadSubTree);
				if(regKey == null) throw new ApplicationException(@"The registry key cannot be read. Key = Software\VideoOS\Server\Common");
			}

			// A value that is missing or not a string becomes null and causes the exception below.
			string subKeyValue = regKey.GetValue("ConnectionString") as string;
			regKey.Close();
			if (subKeyValue == null)
				throw new ApplicationException("The connection string cannot be read. Key = Software\\VideoOS\\Server\\Common\\ConnectionString");

			return subKeyValue;
		}
	}
}
