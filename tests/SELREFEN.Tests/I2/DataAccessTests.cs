/*
 * These tests add a TestObs record type and a TestView view descriptor to a fresh install tree,
 * store records through DataAccessLayer and read them back. They check key building, expiry, key
 * listing and deletion, and how view fields, variables and defaults are filled in.
 */
using System;
using System.IO;
using System.Xml;
using SELREFEN.I2.Util.DataAccess;
using Xunit;

namespace SELREFEN.Tests.I2
{
    public class DataAccessTests
    {
        /// <summary>
        /// A TestObs key joins loc and kind, so KATL and now give KATL_now. Expiry is read as UTC
        /// yyyyMMddHHmm. In the view, {0} is the key requested, so TestView KATL reads TestObs
        /// KATL_now.
        /// </summary>
        private static string MakeTreeWithTypes()
        {
            string root = InstallTree.Make();
            File.WriteAllText(Path.Combine(root, "Managed", "DataRecordDescriptors", "TestObs.xml"),
                @"<DataRecordDescriptor><Key><XPath>loc</XPath><XPath>kind</XPath></Key>
                  <ExpirationXPath>expires</ExpirationXPath><ExpirationFormat>yyyyMMddHHmm</ExpirationFormat>
                  <ExpirationType>UTC</ExpirationType></DataRecordDescriptor>");
            File.WriteAllText(Path.Combine(root, "Managed", "DataViewDescriptors", "TestView.xml"),
                @"<DataViewDescriptor>
                    <Var><Name>temp</Name><Path>TestObs:{0}_now/temp</Path></Var>
                    <CondVar><Name>feel</Name><Case><Path>TestObs:{0}_now/gust</Path><Result>windy</Result></Case><Default><Result>calm</Result></Default></CondVar>
                    <Field default='n/a'><Name>Temperature</Name><Path>TestObs:{0}_now/temp</Path></Field>
                    <Field default='n/a'><Name>Dew</Name><Path>TestObs:{0}_now/dew</Path></Field>
                    <ConstField><Name>Summary</Name><Value>{temp} and {feel}</Value></ConstField>
                    <PyField><Name>Advisory</Name><Code>def Result(): return None</Code></PyField>
                  </DataViewDescriptor>");
            return root;
        }

        private static string Record(string loc, DateTime expires, string extra = "") =>
            $"<TestObs><loc>{loc}</loc><kind>now</kind><expires>{expires:yyyyMMddHHmm}</expires><temp>75</temp>{extra}</TestObs>";

        [Fact]
        public void RecordsAreStoredFoundByKeyAndExpire()
        {
            MakeTreeWithTypes();
            var dal = new DataAccessLayer();
            var doc = new XmlDocument();
            doc.LoadXml("<Data>" + Record("KATL", DateTime.UtcNow.AddHours(1)) + Record("KJFK", DateTime.UtcNow.AddHours(-1)) + "</Data>");
            dal.StoreData(doc);

            Assert.Equal("75", dal.Get("TestObs", "KATL_now").SelectSingleNode("TestObs/temp").InnerText);
            Assert.Null(dal.Get("TestObs", "KJFK_now"));
            // An expired record is still listed even though Get returns null for it. The second
            // argument is a pattern on the key.
            Assert.Equal(new[] { "KATL_now", "KJFK_now" }, dal.GetDataKeysList("TestObs").ToArray());
            Assert.Equal(new[] { "KJFK_now" }, dal.GetDataKeysList("TestObs", "^KJ").ToArray());

            dal.Delete("TestObs", "KATL_now");
            Assert.Null(dal.Get("TestObs", "KATL_now"));
            // Asking for a type that has no descriptor throws rather than returning null.
            Assert.Throws<DataAccessException>(() => dal.Get("NoSuchType", "x"));
        }

        [Fact]
        public void ViewIsBuiltFromStoredRecords()
        {
            MakeTreeWithTypes();
            var dal = new DataAccessLayer();
            var doc = new XmlDocument();
            doc.LoadXml(Record("KATL", DateTime.UtcNow.AddHours(1), "<gust>30</gust>"));
            dal.Store(doc);

            XmlDocument view = dal.Get("TestView", "KATL");
            Assert.Equal("75", view.SelectSingleNode("TestView/Temperature").InnerText);
            // The record has no dew, so the field gets its default, n/a. Gust is present, so feel
            // is windy and the constant field fills in both variables.
            Assert.Equal("n/a", view.SelectSingleNode("TestView/Dew").InnerText);
            Assert.Equal("75 and windy", view.SelectSingleNode("TestView/Summary").InnerText);
            // A Python field whose Result returns None gives empty text.
            Assert.Equal("", view.SelectSingleNode("TestView/Advisory").InnerText);
        }
    }
}
