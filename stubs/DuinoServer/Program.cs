/* Stand-in for the DuinoExplorer device, the Arduino-type board that serves its SD card over HTTP
 * and answers the UDP discovery call. It serves a folder of this machine, on 127.0.0.1 only,
 * and takes DOS 8.3 names only, as the SD card does.
 * Usage: DuinoServer <folder> [port]    (port 8221 by default)
 * */

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using MonoMobile.Dialogs.Remote.Discovery;

namespace DuinoServer {
	public static class Program {
		const int DiscoveryPort = 8221;

		static string root;

		static int port;

		public static void Main(string[] args) {
			root = Path.GetFullPath(args[0]);
			port = args.Length > 1 ? int.Parse(args[1]) : 8221;

			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, DiscoveryPort));
			new Thread(() => AnswerDiscovery(udp)) { IsBackground = true }.Start();

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("DuinoServer: serving " + root + " on http://127.0.0.1:" + port + "/");
			while (true) {
				HttpListenerContext context = listener.GetContext();
				try {
					Handle(context.Request, context.Response);
				} catch (Exception e) {
					Answer(context.Response, 500, e.Message);
				}
			}
		}

		static void AnswerDiscovery(UdpClient udp) {
			ResponseMessage msg = new ResponseMessage { Description = "DuinoServer " + root, IPAddress = "127.0.0.1", IPPort = port };
			MemoryStream xml = new MemoryStream();
			new XmlSerializer(typeof(ResponseMessage)).Serialize(xml, msg);
			byte[] answer = xml.ToArray();
			while (true) {
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				udp.Receive(ref sender);
				udp.Send(answer, answer.Length, sender);
			}
		}

		static void Handle(HttpListenerRequest request, HttpListenerResponse response) {
			string[] parts = request.Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(Uri.UnescapeDataString).ToArray();
			string path = Path.Combine(new string[] { root }.Concat(parts).ToArray());

			switch (request.HttpMethod) {
				case "GET":
					if (Directory.Exists(path))
						Answer(response, 200, Listing(path));
					else if (File.Exists(path))
						Answer(response, 200, File.ReadAllBytes(path));
					else
						Answer(response, 404, "not found");
					break;
				case "PUT":
				case "POST":
					if (!parts.All(IsShortName)) {
						Answer(response, 422, "not an 8.3 name");
						break;
					}
					byte[] body = ReadBody(request);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					File.WriteAllBytes(path, body);
					Answer(response, 200, body);
					break;
				case "DELETE":
					if (Directory.Exists(path))
						Directory.Delete(path);
					else if (File.Exists(path))
						File.Delete(path);
					else {
						Answer(response, 404, "not found");
						break;
					}
					Answer(response, 200, "");
					break;
				case "MOVE":
					string newName = Encoding.UTF8.GetString(ReadBody(request));
					string target = Path.Combine(Path.GetDirectoryName(path), newName);
					if (!IsShortName(newName))
						Answer(response, 422, "not an 8.3 name");
					else if (Directory.Exists(path)) {
						Directory.Move(path, target);
						Answer(response, 200, "");
					} else if (File.Exists(path)) {
						File.Move(path, target);
						Answer(response, 200, "");
					} else
						Answer(response, 404, "not found");
					break;
				default:
					Answer(response, 405, "not allowed");
					break;
			}
		}

		static bool IsShortName(string name) {
			return Regex.IsMatch(name, @"^[^./\\]{1,8}(\.[^./\\]{0,3})?$");
		}

		static string Listing(string folder) {
			StringBuilder html = new StringBuilder("<html><body>\n");
			foreach (FileSystemInfo item in new DirectoryInfo(folder).GetFileSystemInfos()) {
				string name = Uri.EscapeDataString(item.Name);
				string date = item.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
				if (item is DirectoryInfo)
					html.Append(date + " dir<a href=\"" + name + "/\">" + name + "</a><br>\n");
				else
					html.Append(date + " " + (item as FileInfo).Length + "<a href=\"" + name + "\">" + name + "</a><br>\n");
			}
			return html.Append("</body></html>\n").ToString();
		}

		static byte[] ReadBody(HttpListenerRequest request) {
			MemoryStream body = new MemoryStream();
			request.InputStream.CopyTo(body);
			return body.ToArray();
		}

		static void Answer(HttpListenerResponse response, int status, string text) {
			Answer(response, status, Encoding.UTF8.GetBytes(text));
		}

		static void Answer(HttpListenerResponse response, int status, byte[] body) {
			response.StatusCode = status;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}
