/*
 * Checks that the library hooks Costura's AssemblyLoader onto AppDomain.AssemblyResolve once it is
 * first used. Each test pulls that handler out of the event's backing field by reflection and
 * calls it directly. One test shows that an assembly that is already loaded is returned even when
 * the requested version and letter case differ. The other shows that an unknown name yields null
 * and is recorded in the loader's private nullCache.
 */
using Com.Absolute.PS.CustomInstaller;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CustomInstaller.Tests
{
    /// <summary>
    /// Costura's loader as the library attaches it to the AppDomain's AssemblyResolve event.
    /// </summary>
    public class AssemblyLoaderTests
    {
        static ResolveEventHandler AttachedLoader()
        {
            // Using the library runs its module initializer.
            RegistryHelper.GetSubKeyString(@"HKEY_CURRENT_USER\Software");

            // Mono keeps the event's handlers in a private field of the same name.
            var handlers = (ResolveEventHandler)typeof(AppDomain)
                .GetField("AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(AppDomain.CurrentDomain);
            // Single throws unless exactly one handler belongs to Costura.AssemblyLoader, so a
            // loader attached twice or not at all fails here.
            return handlers.GetInvocationList().Cast<ResolveEventHandler>()
                .Single(h => h.Method.DeclaringType.FullName == "Costura.AssemblyLoader");
        }

        [Fact]
        public void IsAttachedWhenTheLibraryLoadsAndAnswersWithTheLoadedAssemblyOfAnyVersionAndLetterCase()
        {
            // The sender is null, and the name asks for version 99 in capitals, so a match can
            // only come from a lookup that ignores both.
            Assembly found = AttachedLoader()(null, new ResolveEventArgs("XUNIT.ASSERT, Version=99.0.0.0, Culture=neutral, PublicKeyToken=null"));

            Assert.Same(typeof(Assert).Assembly, found);
        }

        [Fact]
        public void AnswersNullAndRemembersANameThatNoAssemblyOrResourceHolds()
        {
            string name = "NoSuchAssembly, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

            Assert.Null(AttachedLoader()(null, new ResolveEventArgs(name)));

            // The loader type is fetched from the library's assembly, because that is where it is
            // compiled in.
            var nullCache = (Dictionary<string, bool>)typeof(RegistryHelper).Assembly.GetType("Costura.AssemblyLoader")
                .GetField("nullCache", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null);
            Assert.True(nullCache.ContainsKey(name));
        }
    }
}
