/*
 * Talks to the service's XML-RPC endpoint to sign in, load orders and fetch the client's IP and
 * server-list data, storing the results in Config. Connect, GetUserCountries and GetDemoCountries
 * fit the BackgroundWorker DoWork signature, and Connect picks the demo or the account flow by the
 * Demo flag. Each call builds a fresh proxy through GetProxy. Failures set Message; the connect
 * flows then throw, while the country lookups fall back to placeholder data from FillDemoIpData.
 */
using System;
using System.ComponentModel;
using System.Security.Policy;
using CookComputing.XmlRpc;
using GaldaTro.Common.Types;
using System.Linq;
using System.Windows;

namespace GaldaTro.Common.Connectors
{
	public class SiteConnector
	{
		/// <summary>
		/// Defaults to the demo flow; Connected is set true only by a successful call and is never
		/// reset here.
		/// </summary>
		public Boolean Demo = true;
		public Boolean Connected = false;
		public String Message = "";
		public String Country;
		public String Locale;

		public SiteConnector()
		{
		}

		//Using Background worker
		public void Connect(System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
		{
			// ConnectDemo and ConnectReal throw on failure, so the exception reaches the
			// BackgroundWorker's completion Error.
			if (Demo)
				ConnectDemo();
			else
				ConnectReal();
		}

		//Using Background worker
		public void GetUserCountries(System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
		{
			DoGetUserCountries();
		}
		public void GetDemoCountries(System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
		{
			DoGetDemoCountries();
		}
		
		/// <summary>
		/// Builds a new proxy per call: the RPC2 path under the service base address, the
		/// configured timeout, no automatic redirects, compression on and Nagle off, with traffic
		/// passed to a Tracer logger.
		/// </summary>
		private IFiveServer GetProxy()
		{
			var proxy = XmlRpcProxyGen.Create<IFiveServer>();
			proxy.Url = string.Format("{0}/RPC2", "https://vpn-service.example");
			proxy.AttachLogger(new Tracer());
			proxy.Timeout = Config.XmlRpcTimeout;
			proxy.AllowAutoRedirect = false;
			proxy.EnableCompression = true;
			proxy.UseEmptyParamsTag = true;
			proxy.UseEmptyElementTags = true;
			proxy.UserAgent = "GaldaTro Client debug version";
			proxy.UseNagleAlgorithm = false;
			proxy.XmlEncoding = System.Text.Encoding.UTF8;
			proxy.Indentation = 0;
			return proxy;
		}

		private void ConnectReal()
		{
			IFiveServer proxy = GetProxy();

			var authData = new AuthData
			{
				Login = Config.SiteLogin,
				Password = Config.SitePassword,
				LoadConfig = true
			};

			OrderEntry[] orders;

			try
			{
				// Orders are requested with LoadConfig set; if this throws, Config is left
				// unchanged and the catch rethrows with Message.
				orders = proxy.Orders(authData);

				// IP data is secondary: its failure is logged and replaced with placeholder data
				// without failing the connect.
				try
				{
					var ipData = proxy.GetClientIp(authData);
					if (ipData == null)
						MessageBox.Show("no client data");
					else
						Config.IpData = ipData;
				}
				catch (Exception exc)
				{
					Logger.Log.Error(exc.Message, exc);
					FillDemoIpData();
				}
			}
			catch (Exception ex)
			{
				// XML-RPC faults contribute their fault string, other errors their message; the
				// new exception carries only this text.
				Message = "Connection error: " + Environment.NewLine + ((ex is XmlRpcFaultException) ? (ex as XmlRpcFaultException).FaultString : ex.Message);
				throw new Exception(Message);
			}

			// Reached only when orders were fetched; they go to UpdateOrders before Connected is
			// set.
			Config.UpdateOrders(orders.ToList(), true);
			Connected = true;
		}

		private void ConnectDemo()
		{
			try
			{
				IFiveServer proxy = GetProxy();

				var authData = new DemoAuthData
				{
					Email = Config.SiteLogin,
					Country = Country,
					Locale = Locale
				};

				// The demo order becomes the only stored order, forced to "active" and marked
				// Disconnected; a null reply is only logged and does not set Connected.
				var order = proxy.Demo(authData);

				if (order != null)
				{
					order.Status = "active";
					Config.ClearOrders();
					Config.UpdateOrders(order, InternalStatus.Disconnected);

					Connected = true;
					Config.Demo = true;
				}
				else
				{
					Logger.Log.Error("Empty demo data returned");

				}
			}
			catch (Exception ex)
			{
				Message = "Connection error: " + ((ex is XmlRpcFaultException) ? (ex as XmlRpcFaultException).FaultString : ex.Message);
				throw new Exception(Message);
			}
		}

		/// <summary>
		/// Fetches only IP data, with LoadConfig off. Returns true only for non-null data; a null
		/// reply returns false without touching Config or Message, and an exception sets an
		/// authorization-failure Message, installs placeholder data and returns false.
		/// </summary>
		public bool DoGetUserCountries()
		{
			try
			{
				IFiveServer proxy = GetProxy();

				var authData = new AuthData
				{
					Login = Config.SiteLogin,
					Password = Config.SitePassword,
					LoadConfig = false
				};

				var ipData = proxy.GetClientIp(authData);
				if (ipData == null)
					return false;
				Config.IpData = ipData;
				Connected = true;
				return true;
			}
			catch (Exception exc)
			{
				Logger.Log.Error(exc.Message, exc);

				Message = "Ошибка авторизации. Проверьте правильность ввода имени и пароля.";
				FillDemoIpData();
				return false;
			}
		}

		private void DoGetDemoCountries()
		{
			try
			{
				IFiveServer proxy = GetProxy();

				// Needs no credentials; the reply is copied into a UserIpData with the default
				// locale fixed to "en".
				var ipData = proxy.GetDemoClientIp();
				if (ipData == null)
					MessageBox.Show("no client data");
				else
				{
					Config.IpData = new UserIpData()
					{
						Country = ipData.Country,
						CountryCode = ipData.CountryCode,
						DefaultLocale = "en",
						Ip = ipData.Ip,
						Servers = ipData.Servers
					};
					Connected = true;
				}
			}
			catch (Exception exc)
			{
				Logger.Log.Error(exc.Message, exc);

				Message = "Ошибка авторизации. Проверьте правильность ввода имени и пароля.";
				FillDemoIpData();
			}
		}

		/// <summary>
		/// Placeholder used when IP data cannot be fetched: "Loading..." text and a fixed list of
		/// seven servers.
		/// </summary>
		private void FillDemoIpData()
		{
			Config.IpData = new UserIpData
			{
				Country = "Loading...",
				CountryCode = "EX",
				DefaultLocale = "en",
				Ip = "Loading...",
				Servers = new[]	{
					new ServerData { Name = "Germany", Code = "DE" }, 
					new ServerData { Name = "Netherlands", Code = "NL" }, 
					new ServerData { Name = "Russia", Code = "RU" },
					new ServerData { Name = "United Kingdom", Code = "UK" },
					new ServerData { Name = "United States", Code = "US" },
					new ServerData { Name = "Luxembourg", Code = "LU" },
					new ServerData { Name = "Canada", Code = "CA" }
				}
			};
		}

		public void RunSecuredLink(string s)
		{
			try
			{
				IFiveServer proxy = GetProxy();

				var data = proxy.GetLoginUri(new LinkAuthData()
				{
					BackUrl = s,
					Login = Config.SiteLogin,
					Password = Config.SitePassword
				});

				Uri loginUri;
				// Only absolute http or https links are opened; anything else is rejected and ends
				// in the catch, which logs and shows the error.
				if (!Uri.TryCreate(data.Uri, UriKind.Absolute, out loginUri) ||
					(loginUri.Scheme != Uri.UriSchemeHttp && loginUri.Scheme != Uri.UriSchemeHttps))
					throw new Exception("Invalid login link");

				System.Diagnostics.Process.Start(loginUri.AbsoluteUri);
			}
			catch (Exception exc)
			{
				Logger.Log.Error("Ошибка создания защищённого подключения:" + exc.Message, exc);
				MessageBox.Show("Ошибка создания защищённого подключения:" + exc.Message);
			}
		}
	}
}
