using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using Elderen.Agent;
using Elderen.Agent.Resolution;
using Elderen.ApplicationControl.RalleMex;
using Elderen.ApplicationControl.RalleMex.Authenticators;
using Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;
using Elderen.ApplicationControl.RalleMex.Authenticators.Utils;
using Elderen.ApplicationControl.RalleMex.Authenticators.Windows;
using Elderen.ApplicationControl.RalleMex.Helper;
using Elderen.ApplicationControl.RalleMex.Process;
using Elderen.Reflection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;
using Zendedex.Security.Cryptography.Algorithms;

namespace Security.Tests
{
    public class AuthenticatorTests
    {
        /// <summary>
        /// Gives valid OAuth view data for any challenge type. The scopes string has two spaces
        /// between its words, so the factory test also checks that splitting leaves no empty scope.
        /// </summary>
        private static AuthenticatorOptionDataOnView OAuthView(string type) => new AuthenticatorOptionDataOnView
        {
            ChallengeType = type,
            OAuthClientId = "3f2a9c1e-5b7d-4e8f-9a0b-1c2d3e4f5a6b",
            OAuthAuthorityUrl = "https://localhost/organizations",
            OAuthScopes = "openid  profile",
        };

        [Fact]
        public void FactoryMakesTheAuthenticatorOfEachChallengeType()
        {
            // The view's WindowTitle and Message become the credential prompt's caption and
            // message. Attempts and wait time carry over unchanged.
            var local = Assert.IsType<WindowsLocalUserAuthenticator>(AuthenticatorFactory.CreateAuthenticator(new AuthenticatorOptionDataOnView
            {
                ChallengeType = "windowslocalaccount",
                Message = "Prove it",
                WindowTitle = "Setup",
                MaximumAuthenticationAttempts = 2,
                WaitTimeBetweenAuthenticationAttempts = TimeSpan.FromSeconds(7),
            }));
            Assert.Equal("Setup", local.Options.CredentialUICaption);
            Assert.Equal("Prove it", local.Options.CredentialUIMessage);
            Assert.Equal(2, local.Options.MaximumAuthenticationAttempts);
            Assert.Equal(TimeSpan.FromSeconds(7), local.Options.WaitTimeBetweenAuthenticationAttempts);

            var oauth = Assert.IsType<OAuth2Authenticator>(AuthenticatorFactory.CreateAuthenticator(OAuthView("OAuth2PkceGenericFlow")));
            Assert.Equal(new[] { "openid", "profile", "api://3f2a9c1e-5b7d-4e8f-9a0b-1c2d3e4f5a6b/privman.action.auth" }, oauth.Options.Scopes);
        }

        [Fact]
        public async System.Threading.Tasks.Task EachLocalAccountChallengePromptsAgain()
        {
            var local = (WindowsLocalUserAuthenticator)AuthenticatorFactory.CreateAuthenticator(new AuthenticatorOptionDataOnView
            {
                ChallengeType = "WindowsLocalAccount", Message = "Prove it", WindowTitle = "Setup", MaximumAuthenticationAttempts = 1,
            });
            local.CurrentFocusedWindowHandle = 1;

            // Off Windows the credential prompt cannot load, so each challenge that prompts throws.
            await Assert.ThrowsAsync<DllNotFoundException>(() => local.DoChallengeAsync());
            // A second call on the same authenticator must reach the prompt again and throw again.
            // A first failed challenge therefore leaves no cached result that would let it return
            // quietly.
            await Assert.ThrowsAsync<DllNotFoundException>(() => local.DoChallengeAsync());
        }

        [Theory]
        [InlineData("WindowsHello", typeof(NotImplementedException))]
        [InlineData("WindowsHelloWithLocalAccountFallBack", typeof(NotImplementedException))]
        [InlineData("WindowsHelloWithOAuth2PkceGenericFlowFallBack", typeof(NotImplementedException))]
        [InlineData("99", typeof(NotImplementedException))]
        [InlineData("Kerberos", typeof(InvalidOperationException))]
        public void FactoryRefusesWindowsHelloAndUnknownTypes(string type, Type exception)
        {
            // "99" parses as a number with no matching challenge type and fails like the Windows
            // Hello types. "Kerberos" is not a challenge type at all and gives
            // InvalidOperationException instead.
            Assert.Throws(exception, () => AuthenticatorFactory.CreateAuthenticator(new AuthenticatorOptionDataOnView { ChallengeType = type }));
        }

        [Fact]
        public void ValidateRefusesBadViewData()
        {
            // A view with nothing set fails with a "Missing" message. A challenge type that does
            // not parse fails as invalid or not supported.
            Assert.Contains("Missing", Assert.Throws<ApplicationException>(() => new AuthenticatorOptionDataOnView().Validate()).Message);
            Assert.Contains("Invalid or not Supported", Assert.Throws<ApplicationException>(() => OAuthView("Kerberos").Validate()).Message);

            var noClient = OAuthView("MicrosoftEntraId");
            // A client id of only whitespace counts as absent.
            noClient.OAuthClientId = " ";
            Assert.Contains("ClientId", Assert.Throws<ApplicationException>(() => noClient.Validate()).Message);

            var http = OAuthView("OAuth2PkceGenericFlow");
            // The same authority over http instead of https is refused.
            http.OAuthAuthorityUrl = "http://localhost/organizations";
            Assert.Contains("AuthorityUrl", Assert.Throws<ApplicationException>(() => http.Validate()).Message);

            var tooLong = OAuthView("MicrosoftEntraId");
            // One day is the ceiling for ForceReauthenticationAfter. One second more fails, and
            // exactly one day passes.
            tooLong.ForceReauthenticationAfter = TimeSpan.FromDays(1) + TimeSpan.FromSeconds(1);
            Assert.Contains("1 day", Assert.Throws<ApplicationException>(() => tooLong.Validate()).Message);
            tooLong.ForceReauthenticationAfter = TimeSpan.FromDays(1);
            tooLong.Validate();

            var noAttempts = new AuthenticatorOptionDataOnView { ChallengeType = "WindowsLocalAccount", MaximumAuthenticationAttempts = 0 };
            // Zero attempts is refused for a local-account view.
            Assert.Contains("MaximumAuthenticationAttempts", Assert.Throws<ApplicationException>(() => noAttempts.Validate()).Message);
        }

        [Fact]
        public void ValidateCutsALocalAccountMessageTo32767Characters()
        {
            var view = new AuthenticatorOptionDataOnView { ChallengeType = "WindowsLocalAccount", Message = new string('m', 40000) };

            // Validate does not fail on an over-long local-account message; it shortens it in
            // place. Here 40000 characters become 32767.
            view.Validate();

            Assert.Equal(32767, view.Message.Length);
        }

        [Theory]
        [InlineData("OAuth2PkceGenericFlow", false, true, 1)]
        [InlineData("oauth2pkcegenericflow", false, false, 0)]
        [InlineData("oauth2pkcegenericflow", true, true, 1)]
        [InlineData("3", false, true, 3)]
        [InlineData("42", true, true, 42)]
        [InlineData(null, true, false, 0)]
        [InlineData("", false, false, 0)]
        public void ChallengeTypeParsesNamesByCaseAndAnyNumber(string name, bool ignoreCase, bool parsed, int expected)
        {
            // The exact name parses with or without ignoreCase, while its lowercase form parses
            // only with ignoreCase. Any integer string parses to that number as a cast, even 42,
            // which matches no name. Null and empty fail and leave the default 0.
            Assert.Equal(parsed, ChallengeTypeExtensions.TryParse(name, out var value, ignoreCase));
            Assert.Equal((ChallengeType)expected, value);
        }

        [Theory]
        [InlineData(30, "90")]
        [InlineData(119, "90")]
        [InlineData(120, "120")]
        [InlineData(600, "600")]
        public void MaxAgeIsRaisedTo90SecondsBelowTwoMinutes(int seconds, string maxAge)
        {
            var options = new OAuth2Options { ForceReauthenticationAfter = TimeSpan.FromSeconds(seconds) };

            // Below two minutes the value sent is raised to 90 seconds, so 30 and 119 both give
            // "90". From 120 on the seconds are sent as they are, as 120 and 600 show.
            Assert.Equal(maxAge, options.GetMaxAgeExtraQueryParameter());
        }

        [Theory]
        [InlineData("com.dratanor.privman.agent://oauth2redirect/?error=access_denied&state=abc")]
        [InlineData("com.dratanor.privman.agent://oauth2redirect/?code=c0de")]
        public void RedirectWithAnErrorOrWithoutStateIsRefused(string redirect)
        {
            // Both redirects are refused: one carries an error although it has a state, and the
            // other has a code but no state.
            Assert.Throws<ApplicationException>(() => OAuth2RedirectIpcManager.ProcessOAuth2RedirectAndSendToIpcServer(redirect));
        }

        [Fact]
        public void JwtTokensAreReadAndTheirTimeClaimsTaken()
        {
            // Created without signing credentials from a payload whose auth_time is ten seconds
            // after iat. It has no exp claim, so TokenExpireAt gives null.
            string jwt = new JsonWebTokenHandler().CreateToken("{\"sub\":\"user\",\"iat\":1700000000,\"auth_time\":1700000010}");
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new JsonWebToken(jwt).Claims));

            // Basic validation accepts the token's form even unsigned, but rejects text that is
            // not a JWT.
            Assert.True(OpenIdJwtTokenValidator.DoBasicValidationTheJwtToken(jwt));
            Assert.False(OpenIdJwtTokenValidator.DoBasicValidationTheJwtToken("not a token"));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), principal.TokenIssueAt());
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000010), principal.TokenAuthTimeAt());
            Assert.Null(principal.TokenExpireAt());
        }
    }

    public class ProcessTests
    {
        private static string TempFile(string name, string content)
        {
            // Each call makes its own folder under the temp directory, so names such as "tool.exe"
            // never collide between tests or runs.
            string dir = Path.Combine(Path.GetTempPath(), "rallemex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void SecondaryFileIsTheFirstExistingFileNotExcluded()
        {
            string program = TempFile("tool.exe", "program");
            string script = TempFile("my script.ps1", "script");
            string commandLine = $"\"{program}\" -File '{script}';\"{program}\"";

            // The command line holds the program twice around a -File argument with a
            // single-quoted path containing a space. The result is the first existing file on it
            // other than the program, which is the script.
            Assert.Equal(script, ProcUtils.GetSecondaryFilePathFromCommandline(commandLine, program));
            // With the script excluded as well, no other existing file remains, so the result is
            // null.
            Assert.Null(ProcUtils.GetSecondaryFilePathFromCommandline(commandLine, program, script));
            // A named-pipe path and a file that does not exist are both passed over, giving null.
            Assert.Null(ProcUtils.GetSecondaryFilePathFromCommandline("tool.exe \\\\.\\pipe\\x missing.txt", program));
        }

        [Fact]
        public void FileIsHashedByTheAgentHashFactory()
        {
            // Resolved the way App.SetupAgentServices resolves it.
            var builder = new HostApplicationBuilder();
            AgentEnvironment.Initialize(builder, null, new[] { typeof(XamlAssemblyResolver).Assembly }, out _);
            AgentResolver.Initialize(builder.Build().Services, builder.Services);
            var factory = ((ServiceProviderResolver)AgentResolver.Current).Resolve<IHashAlgorithmFactory>();
            string file = TempFile("program.exe", "content to hash");
            byte[] bytes = File.ReadAllBytes(file);

            var hashes = FileUtils.ComputeAllHashesForFilePath(factory, file);

            // The result maps algorithm ids to Base64 digests of the file's bytes. The SHA-1 and
            // SHA-256 entries are compared with the framework's own digests of the same bytes.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(bytes)), hashes[HashAlgorithms.SHA1Id]);
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(bytes)), hashes[HashAlgorithms.SHA256Id]);
            // A missing file surfaces as InvalidOperationException rather than a file-not-found
            // exception.
            Assert.Throws<InvalidOperationException>(() => FileUtils.ComputeAllHashesForFilePath(factory, file + ".missing"));
        }

        [Fact]
        public void MsiNamesComeFromTheHelperArgumentsAndTheInstallCommand()
        {
            // "Contoso Suite" shows that the product name runs up to the next switch. With "abc"
            // as product name the display name comes from the package source's file name instead,
            // giving "suite.msi".
            Assert.Equal("Contoso Suite", FriendlyNamesHelper.GetDisplayNameForMsiHelper("/ProductName:Contoso Suite /PackageSource: C:\\pkg\\suite.msi"));
            Assert.Equal("suite.msi", FriendlyNamesHelper.GetDisplayNameForMsiHelper("/ProductName:abc /PackageSource: suite.msi /x"));
            // /PackagePath: wins here although /PackageSource: comes first. A path of two letters,
            // "ab", gives null.
            Assert.Equal("other.msi", FriendlyNamesHelper.GetMsiPathForMsiHelper("/PackageSource: a /PackagePath: other.msi"));
            Assert.Null(FriendlyNamesHelper.GetMsiPathForMsiHelper("/PackagePath: ab"));

            // For msiexec, /i gives the text after the switch with its leading space kept, and /x
            // gives the product code in braces. A command with neither switch gives null.
            Assert.Equal(" setup.msi", FriendlyNamesHelper.GetDisplayNameForMSI("msiexec.exe /i setup.msi /qn"));
            Assert.Equal("{12345678-1234-1234-1234-123456789ABC}", FriendlyNamesHelper.GetDisplayNameForMSI("msiexec.exe /x {12345678-1234-1234-1234-123456789ABC}"));
            Assert.Null(FriendlyNamesHelper.GetDisplayNameForMSI("msiexec.exe /update"));
        }
    }

    public class AgentControlTests
    {
        [Fact]
        public void LocalControlProxyLoadsTheActionFromTheAgentService()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string service;
            while (!File.Exists(service = Path.Combine(dir.FullName, "stubs", "AgentService", "bin", "Debug", "net48", "AgentService.exe")))
                dir = dir.Parent;
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{service}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            try
            {
                // The ready line is printed only after both remoting objects are published.
                // Waiting for it keeps the proxy call below from reaching the IPC port before it
                // exists.
                while (!process.StandardOutput.ReadLine().StartsWith("Agent service stand-in")) { }

                var action = Elderen.ApplicationControl.RalleMex.Agent.ElderenAgentControl.GetLocalControl().GetDisplayXamlAction(new Guid("0f6b2d4e-8a1c-4b3f-9e57-3c2a1d0b8f94"));

                Assert.Contains("<Window", action.Xaml);
            }
            finally
            {
                process.Kill();
            }
        }
    }

    public class StringExtensionsTests
    {
        [Theory]
        [InlineData("/actionId:0f6b2d4e", "0f6b2d4e")]
        [InlineData("/oauth2redirect:com.dratanor.privman.agent://oauth2redirect/?state=a", "com.dratanor.privman.agent://oauth2redirect/?state=a")]
        [InlineData("/policyId", "/policyId")]
        public void ArgumentValueIsTheTextAfterTheFirstColon(string argument, string value)
        {
            // Only the first colon splits, so the redirect URL keeps its own colon in the value.
            // With no colon the whole argument comes back.
            Assert.Equal(value, Elderen.ApplicationControl.RalleMex.Utils.StringExtensions.RightOf(argument, ':'));
        }
    }

    public class AssemblyResolverTests
    {
        /// <summary>
        /// Only the version varies, so the theory tests version matching alone.
        /// </summary>
        private static System.Reflection.AssemblyName Name(string version) => new System.Reflection.AssemblyName($"Contoso.Actions, Version={version}");

        [Theory]
        [InlineData(false, "1.2.0.0", "1.9.0.0", true, false, true)]
        [InlineData(false, "1.2.0.0", "2.0.0.0", true, false, false)]
        [InlineData(false, "1.2.0.0", "1.3.0.0", true, true, false)]
        [InlineData(false, "1.2.0.0", "9.0.0.0", false, false, true)]
        [InlineData(true, "1.2.0.0", "3.0.0.0", true, true, true)]
        [InlineData(true, "3.0.0.0", "1.2.0.0", true, false, false)]
        public void VersionsMatchByMajorMinorOrNewer(bool allowNewer, string requested, string found, bool matchVersion, bool matchMinor, bool matches)
        {
            using var resolver = new AssemblyResolver(Array.Empty<AssemblyResolverPath>(), allowNewer, shadowCopy: false);

            // With matchVersion the majors must agree: 1.2 matches 1.9 but not 2.0, and matchMinor
            // also requires the minor, so 1.3 fails. Without matchVersion any version matches,
            // even 9.0. allowNewer accepts a newer found version across majors, 3.0 for 1.2, but
            // never an older one, 1.2 for 3.0.
            Assert.Equal(matches, resolver.DoAssemblyNamesMatch(Name(requested), Name(found), matchVersion, matchMinor: matchMinor));
        }

        [Fact]
        public void DisposedResolverNoLongerPreloadsReferences()
        {
            // The id makes every assembly name unique, so an assembly loaded by an earlier run or
            // test cannot satisfy the final check.
            string id = Guid.NewGuid().ToString("N");
            string referencePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "resolver-" + id)).FullName;
            string referenced = Path.Combine(referencePath, "Referenced" + id + ".dll");
            string loaded = Path.Combine(Path.GetTempPath(), "Loaded" + id + ".dll");
            var compiler = new Microsoft.CSharp.CSharpCodeProvider();
            compiler.CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = referenced }, "public class Base {}");
            // Derived in the loaded assembly depends on Base, which exists only in the resolver's
            // folder.
            compiler.CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(new[] { referenced }) { OutputAssembly = loaded }, "public class Derived : Base {}");

            // The regex matches any name, so only the disposal keeps the resolver from acting on
            // this folder.
            new AssemblyResolver(new[] { new AssemblyResolverPath { Path = referencePath, Match = new System.Text.RegularExpressions.Regex(".*") } }, shadowCopy: false).Dispose();
            System.Reflection.Assembly.LoadFrom(loaded);

            // Passes only if the disposed resolver did not load the referenced assembly into the
            // domain when the dependent one was loaded.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Referenced" + id);
        }
    }
}
