using Core.Rest;
using SQLite;

namespace Core.Tests
{
    /// <summary>Rules the jobs rest on: zen_base creation and upgrade, and how RestManager reports a server it cannot reach.</summary>
    public class FoundationTests
    {
        const string BaseDb = "offlinestorage/zen_base.sqlite";

        [Fact]
        public void ZenBaseIsCreatedWithDefaultsAndUpgradedKeepingRows()
        {
            using var app = new TestApp();
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select enablebarcodeapplication from DeviceSettings where devicesettinsid = 1"));

            // An older zen_base: the pick table without the company and warehouse columns, with a row in it,
            // and the settings row without a column added since.
            using (var db = new SQLiteConnection(Path.Combine(app.DataDir, BaseDb)))
            {
                db.Execute("alter table DeviceSettings drop column enabledarkmode");
                db.Execute("drop table customerorderpick");
                db.Execute("create table customerorderpick (customerorderpickid integer primary key autoincrement, customerorderid int, quantity float)");
                db.Execute("insert into customerorderpick (customerorderid, quantity) values (42, 3)");
            }
            app.Start(app.Url);

            Assert.Equal(0, app.Scalar<int>(BaseDb, "select whid + companyid from customerorderpick where customerorderid = 42"));
            Assert.Equal(app.Url, app.Scalar<string>(BaseDb, "select webserviceurl from DeviceSettings where devicesettinsid = 1"));
        }

        [Fact]
        public void UnreachableServerIsOffline()
        {
            using var app = new TestApp();

            // Nothing listens on port 1 of this machine.
            RestManager.ServiceUrl = "http://127.0.0.1:1";
            Assert.ThrowsAny<OfflineException>(() => RestManager.mobileLogin("admin", "admin123").GetAwaiter().GetResult());
        }
    }
}
