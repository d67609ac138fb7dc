/*
 * Checks two things in Panel's surroundings. Clean deletes the work folders and page images of one
 * session, or of all sessions, through Panel's private fields. The add-on's UI files must link the
 * hosted WPF type, the docker, the button and the toolbar by matching GUIDs, with the executable
 * and the DLL sitting in the add-on folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Xunit;

namespace WelteTo.Tests
{
    public class PanelTests
    {
        [Fact]
        public void CleanupRemovesOneSessionsWorkOrAllOfIt()
        {
            Type type = typeof(Json).Assembly.GetType("WelteTo.Panel");
            // GetUninitializedObject skips Panel's constructor, so only the two fields set below
            // hold values.
            object panel = FormatterServices.GetUninitializedObject(type);
            string resources = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welteto-panel-" + Guid.NewGuid().ToString("N"))).FullName;
            string pages = Directory.CreateDirectory(Path.Combine(resources, "web", "__work")).FullName;
            var works = new Dictionary<string, string>();
            foreach (string session in new[] { "restore", "overlay" })
            {
                works[session] = Directory.CreateDirectory(Path.Combine(resources, session)).FullName;
                // Each session has a work folder under resources and a page image in web/__work
                // whose name starts with the session name.
                File.WriteAllText(Path.Combine(pages, session + "-1.png"), "");
            }
            type.GetField("resources", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, resources);
            type.GetField("works", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, works);
            MethodInfo clean = type.GetMethod("Clean", BindingFlags.NonPublic | BindingFlags.Instance);

            // Clean with a session name drops that session's entry, its folder and its page
            // images, and leaves the other session alone.
            clean.Invoke(panel, new object[] { "overlay" });
            Assert.Equal(new[] { "restore" }, works.Keys);
            Assert.False(Directory.Exists(Path.Combine(resources, "overlay")));
            Assert.Equal(new[] { "restore-1.png" }, Directory.GetFiles(pages).Select(Path.GetFileName));

            // Clean with null clears every session.
            clean.Invoke(panel, new object[] { null });
            Assert.Empty(works);
            Assert.Empty(Directory.GetFiles(pages));
            Assert.False(Directory.Exists(Path.Combine(resources, "restore")));
        }

        [Fact]
        public void TheAddOnRegistersTheDockerThatHostsDockerUIAndAButtonThatShowsIt()
        {
            // Goes four levels up from the test output folder to the built add-on in bin/WelteTo.
            string addOn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "WelteTo"));
            XDocument app = XDocument.Load(Path.Combine(addOn, "AppUI.xslt")), user = XDocument.Load(Path.Combine(addOn, "UserUI.xslt"));
            XElement host = app.Descendants("itemData").Single(e => (string)e.Attribute("type") == "wpfhost");
            Assert.Equal(@"Addons\WelteTo\WelteToCdr.dll,WelteTo.Cdr.DockerUI", (string)host.Attribute("hostedType"));
            XElement docker = app.Descendants("dockerData").Single();
            // The docker's only item refers to the WPF host's GUID, and the check button's check
            // expression names the docker's GUID.
            Assert.Equal((string)host.Attribute("guid"), (string)docker.Descendants("item").Single().Attribute("guidRef"));
            XElement button = app.Descendants("itemData").Single(e => (string)e.Attribute("type") == "checkButton");
            Assert.Equal("*Docker('" + (string)docker.Attribute("guid") + "')", (string)button.Attribute("check"));
            XElement bar = app.Descendants("commandBarData").Single();
            // The command bar holds the button, and UserUI's toolbar refers to that bar.
            Assert.Equal((string)button.Attribute("guid"), (string)bar.Descendants("item").Single().Attribute("guidRef"));
            Assert.Equal((string)bar.Attribute("guid"), (string)user.Descendants("toolbar").Single().Attribute("guidRef"));
            // DockerUI starts WelteToCDR.exe from beside its own DLL.
            Assert.True(File.Exists(Path.Combine(addOn, "WelteToCDR.exe")));
            // The DLL's bytes must contain the ASCII text DockerUI, which only shows that the name
            // is present.
            Assert.Contains("DockerUI", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(addOn, "WelteToCdr.dll"))));
        }
    }
}
