/*
 * Runs a command-line check that sends one HTTP GET to a URL and reports the outcome on one line
 * of standard output. Main parses the arguments in order, building the request and its options,
 * then times the GetResponse call and prints the status with the elapsed seconds. The exit code is
 * 0 when a response arrives, 2 when the request throws, and 3 for any argument error or when help
 * is shown. Manual holds the help text that several of these paths print.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace check_url
{
    class Program
    {
        static void Main(string[] args)
        {
            bool showPage = false;
            HttpWebRequest web = null;
            int timeout = 10000;
            bool followRedirects = false;

            if (args.Length > 0)
            {
                // Options that take a value consume it with ++i, so the loop moves past it. The
                // order matters: --ntlm and --basic write to the request built by -U, so they must
                // come after it. Before -U, web is still null, the assignment throws, and the
                // catch reports a parse error with exit 3. A second -U replaces the request and
                // drops credentials set earlier.
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-U":
                            if (args.Length > i + 1)
                            {
                                try
                                {
                                    web = (HttpWebRequest)WebRequest.Create(args[++i]);
                                }
                                catch
                                {
                                    Console.WriteLine("ERROR in parsing argument -U");
                                    Environment.Exit(3);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ERROR in parsing argument " + args[i] + ": missing value");
                                Environment.Exit(3);
                            }
                            break;
                        case "-T":
                            if (args.Length > i + 1)
                            {
                                try
                                {
                                    // HttpWebRequest.Timeout is in milliseconds, so the default
                                    // 10000 is 10 seconds. Text that is not a number exits with 3
                                    // here. A negative value other than -1 is only rejected when
                                    // it is assigned below, inside the request try block, so it
                                    // exits with 2.
                                    timeout = Convert.ToInt32(args[++i]);
                                }
                                catch
                                {
                                    Console.WriteLine("ERROR in parsing argument -T");
                                    Environment.Exit(3);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ERROR in parsing argument " + args[i] + ": missing value");
                                Environment.Exit(3);
                            }
                            break;
                        case "--ntlm":
                            if (args.Length > i + 1)
                            {
                                try
                                {
                                    string[] LoginDomainPwd = args[++i].Split(':', 2);
                                    string[] LoginDomain = LoginDomainPwd[0].Split('\\');
                                    web.Credentials = new NetworkCredential(LoginDomain[1], LoginDomainPwd[1], LoginDomain[0]);
                                }
                                catch
                                {
                                    Console.WriteLine("ERROR in parsing argument --ntlm");
                                    Environment.Exit(3);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ERROR in parsing argument " + args[i] + ": missing value");
                                Environment.Exit(3);
                            }
                            break;
                        case "--basic":
                            if (args.Length > i + 1)
                            {
                                try
                                {
                                    // The whole "user:password" string is encoded as given, with
                                    // Encoding.Default, which is UTF-8 on .NET.
                                    web.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(args[++i]));
                                }
                                catch
                                {
                                    Console.WriteLine("ERROR in parsing argument --basic");
                                    Environment.Exit(3);
                                }
                            }
                            else
                            {
                                Console.WriteLine("ERROR in parsing argument " + args[i] + ": missing value");
                                Environment.Exit(3);
                            }
                            break;
                        case "-F":
                            followRedirects = true;
                            break;
                        case "-O":
                            showPage = true;
                            break;
                        // Help exits with 3 as soon as it is reached, even after other valid
                        // options.
                        case "-h":
                        case "--help":
                            Manual();
                            Environment.Exit(3);
                            break;
                        default:
                            Console.WriteLine("ERROR in parsing argument " + args[i] + ", type -h for the help");
                            Environment.Exit(3);
                            break;
                    }
                }

                // Without -U there is nothing to probe: only the help is printed, and the process exits with 3.
                if (web == null)
                {
                    Manual();
                    Environment.Exit(3);
                }
                web.Method = "GET";
                try
                {
                    // The redirect limit only applies when -F sets AllowAutoRedirect.
                    web.MaximumAutomaticRedirections = 500;
                    web.AllowAutoRedirect = followRedirects;
                    web.Timeout = timeout;

                    // Only GetResponse falls inside the timed span. The body is read with -O after
                    // endTime, so showing the page does not change the reported time.
                    DateTime startTime = DateTime.Now;
                    HttpWebResponse resp = (HttpWebResponse)web.GetResponse();
                    DateTime endTime = DateTime.Now;
                    TimeSpan DeltaTime = endTime - startTime;

                    if (showPage)
                    {
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                        {
                            Console.WriteLine(sr.ReadToEnd());
                        }
                    }

                    // The line is the status name, a pipe, then "time=" with the seconds and unit
                    // and four trailing semicolons. With -O, the body is printed before this line.
                    Console.WriteLine(resp.StatusCode + "|time=" + DeltaTime.TotalSeconds + "s;;;;");

                    Environment.Exit(0);
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.Message);
                    Environment.Exit(2);
                }
            }
            else
            {
                Manual();
                Environment.Exit(3);
            }
        }

        /// <summary>
        /// Prints the option summary. Every caller exits with 3 right after.
        /// </summary>
        private static void Manual()
        {
            string TextHelp = "Syntax:\n";
            TextHelp += "    -U URL\n";
            TextHelp += "    -F Follow redirects\n";
            TextHelp += "    -O Show page\n";
            TextHelp += "    --ntlm ntlm authentication (example: 'domain\\user:password')\n";
            TextHelp += "    --basic basic authentication (example: 'user:password')\n";
            TextHelp += "    -T Timeout (default: 10sec)\n";
            Console.WriteLine(TextHelp);
        }
    }
}
