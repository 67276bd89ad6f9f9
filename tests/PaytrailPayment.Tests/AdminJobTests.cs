// The plugin's admin jobs: install, the admin configure page and its actions, the licence.
using System.Net;
using MelveVo.Plugin.Payments.PaytrailPayment;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using NopHost;
using Xunit;

namespace PaytrailPayment.Tests;

public class AdminJobTests
{
    /// <summary>
    /// Admin configure page of the plugin; the tests both GET it to render the page and POST forms
    /// to it, with a named button field such as "save" or "testconnection" picking the action.
    /// </summary>
    private const string Configure = "/Admin/PaytrailPaymentSettings/Configure";

    /// <summary>
    /// Expected index name mapped to "table(columns)", in the same shape Schema prints for an index
    /// row, so the first test can join each pair as "name: table(cols)" and compare whole lists.
    /// </summary>
    private static readonly Dictionary<string, string> Indexes = new()
    {
        ["IX_ZENDATRA_PaytrailTransaction_StampCode"] = "PaytrailTransaction(Stamp)",
        ["IX_ZENDATRA_PaytrailTransaction_TransactionId"] = "PaytrailTransaction(PaytrailTransactionId)",
        ["IX_ZENDATRA_PaytrailTransaction_PointOfSale"] = "PaytrailTransaction(StoreId)",
        ["IX_ZENDATRA_PaytrailTransaction_OrderId"] = "PaytrailTransaction(OrderId)",
        ["IX_ZENDATRA_PaytrailTransaction_Store_Payment"] = "PaytrailTransaction(StoreId,StatusId)",
        ["IX_ZENDATRA_PaytrailTransaction_Payment_Updated"] = "PaytrailTransaction(StatusId,UpdatedOnUtc)",
        ["IX_ZENDATRA_PaytrailRefund_StampCode"] = "PaytrailRefund(RefundStamp)",
        ["IX_ZENDATRA_PaytrailRefund_OrderId"] = "PaytrailRefund(OrderId)",
        ["IX_ZENDATRA_PaytrailRefund_RefundState"] = "PaytrailRefund(StatusId)"
    };

    /// <summary>The plugin's tables ("table") and indexes ("index: table(columns)") in the store's database.</summary>
    private static List<string> Schema(string connectionString)
    {
        // Opens its own SQLite connection to the store's database file, so the check sees what the
        // plugin's installer actually wrote.
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Lists every table and index whose table name starts with Paytrail, skipping SQLite's
        // automatic indexes; for an index, the subquery joins its column names in key order, e.g.
        // "Store_Payment" gives "StoreId,StatusId".
        command.CommandText = "SELECT m.type, m.name, m.tbl_name, (SELECT group_concat(name, ',') FROM pragma_index_info(m.name)) " +
                              "FROM sqlite_master m WHERE m.tbl_name LIKE 'Paytrail%' AND m.name NOT LIKE 'sqlite_%' ORDER BY m.name";
        var rows = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(reader.GetString(0) == "table" ? reader.GetString(1) : $"{reader.GetString(1)}: {reader.GetString(2)}({reader.GetString(3)})");
        return rows;
    }

    private static List<string> Columns(string connectionString, string table)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        var columns = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            columns.Add(reader.GetString(0));
        return columns;
    }

    /// <summary>
    /// Snapshot of what install adds: whether the CallbackDelay setting exists with its default
    /// "30", the text of one locale resource, and the plugin's schedule task, which is null when it
    /// is absent.
    /// </summary>
    private static Task<(bool Setting, string Resource, ScheduleTask Task)> Installed(Store store) => store.Run(async services =>
    {
        var setting = await services.GetRequiredService<ISettingService>().GetSettingAsync("PaytrailPaymentSettings.CallbackDelay");
        var resource = await services.GetRequiredService<ILocalizationService>().GetResourceAsync("MelveVo.Paytrail.ConfigSaveSuccessfully");
        var task = await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(PaytrailDefaults.TaskType);
        // A missing setting gives false here through the null-conditional, which is what the test
        // expects after uninstall.
        return (setting?.Value == "30", resource, task);
    });

    [Fact]
    public async Task first_start_installs_schema_settings_resources_and_task_and_uninstall_removes_them()
    {
        await using var store = await Store.StartAsync();
        // The database connection string is taken from the host's installer, so the schema queries
        // hit the same database the plugin installed into.
        var database = store.Services.GetRequiredService<PluginInstaller>().ConnectionString;

        // Nine index entries plus the two table names; both sides are sorted with Order(), so the
        // ORDER BY in Schema does not have to match .NET string ordering.
        var expected = Indexes.Select(i => $"{i.Key}: {i.Value}").Append("PaytrailRefund").Append("PaytrailTransaction").Order().ToList();
        Assert.Equal(expected, Schema(database).Order().ToList());
        // Status and items mode are stored as integer id columns, so the plain enum column names
        // must not appear.
        var columns = Columns(database, nameof(PaytrailTransaction));
        Assert.Contains("StatusId", columns);
        Assert.Contains("ItemsModeId", columns);
        Assert.DoesNotContain("Status", columns);
        Assert.DoesNotContain("Mode", columns);

        var (setting, resource, task) = await Installed(store);
        Assert.True(setting);
        Assert.Equal("The configuration was saved.", resource);
        // The installed task must carry the plugin's default interval in seconds.
        Assert.Equal(PaytrailDefaults.TaskSeconds, task?.Seconds);

        // Uninstall goes through the real admin plugin action, which answers with a redirect on
        // success.
        var uninstall = await store.Post("/Admin/Plugins/Uninstall", ("systemName", PluginLog.SystemName));
        Assert.Equal(HttpStatusCode.Redirect, uninstall.StatusCode);

        Assert.Empty(Schema(database));
        (setting, resource, task) = await Installed(store);
        Assert.False(setting);
        // Once the resource is removed, the localization service hands back the resource key
        // itself instead of the English text.
        Assert.Equal("MelveVo.Paytrail.ConfigSaveSuccessfully", resource);
        Assert.Null(task);
    }

    [Fact]
    public async Task configure_page_shows_settings_masked_secret_callbacks_providers_licence_and_notices()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.SecretKey = "MySecretKey123");

        var page = await store.Page(await store.Get(Configure));

        // Only the first two and last two characters of the secret are rendered, "My" and "23"
        // around bullets, and the full value must not appear anywhere in the page.
        Assert.Contains("id=\"secret-masked\">My•••••• 23<", page);
        Assert.DoesNotContain("MySecretKey123", page);
        Assert.Contains("id=\"callback-success\">http://localhost/plugins/paytrail/callbacksuccess/<", page);
        Assert.Contains("id=\"refund-callback\">http://localhost/plugins/paytrail/refundcallbacksuccess/<", page);
        Assert.Contains($"name=\"SelectedProviderIds\" value=\"{Store.OpProvider}\"", page);
        Assert.Contains(store.Calls, c => c.Path == "/merchants/payment-providers" && c.Status == 200);
        Assert.Contains("id=\"licence-status\">Unregistered<", page);
        // The three notices come from test mode and from callback URLs that use plain http and
        // point at localhost.
        Assert.Contains("Paytrail test mode is on", page);
        Assert.Contains("The callback URL is not https", page);
        Assert.Contains("The callback URL points to this machine", page);
    }

    [Fact]
    public async Task save_stores_settings_for_the_store_scope_keeps_blank_secret_filters_providers_caps_delay_and_saves_tip()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => s.SecretKey = "KeptSecret99");
        // Store scope cookie 1 makes the save write overrides for store 1 rather than for the
        // shared settings of store 0.
        store.Cookies.Add(new Uri("http://localhost/"), new Cookie(StoreServices.StoreScopeCookie, "1"));

        // One request covers several edge cases: a blank secret, an unknown provider id next to a
        // real one, a 5000-second delay and order mode id 2.
        var page = await store.Page(await store.Post(Configure, ("save", "save"), ("ProviderListLoaded", "true"),
            ("MerchantId", "375917"), ("MerchantId_OverrideForStore", "true"),
            ("SecretKey", ""), ("SecretKey_OverrideForStore", "true"),
            ("SelectedProviderIds", Store.OpProvider), ("SelectedProviderIds", "not-a-provider"), ("EnabledProviders_OverrideForStore", "true"),
            ("CallbackDelay", "5000"), ("CallbackDelay_OverrideForStore", "true"),
            ("CreateOrderModeId", "2"), ("CreateOrderModeId_OverrideForStore", "true"),
            ("RedirectionTip", "Pay safely"), ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", "Maksa turvallisesti")));

        Assert.Contains("The configuration was saved.", page);
        Assert.Contains("The callback delay was capped to 900 seconds.", page);
        // Loads store 1 and shared store 0 side by side, plus the tip localized for language 1, to
        // check that nothing leaked into the shared scope.
        var (forStore, shared, tip) = await store.Run(async services =>
        {
            var settings = services.GetRequiredService<ISettingService>();
            var localized = await services.GetRequiredService<ILocalizationService>()
                .GetLocalizedSettingAsync(new PaytrailPaymentSettings(), s => s.RedirectionTip, 1, 0, false, false);
            return (await settings.LoadSettingAsync<PaytrailPaymentSettings>(1), await settings.LoadSettingAsync<PaytrailPaymentSettings>(0), localized);
        });
        Assert.Equal(375917, forStore.MerchantId);
        // The blank SecretKey field left the earlier secret in place instead of clearing it.
        Assert.Equal("KeptSecret99", forStore.SecretKey);
        // "not-a-provider" was dropped, so only the OP provider id is stored.
        Assert.Equal(Store.OpProvider, forStore.EnabledProviders);
        // 5000 seconds is above the cap, so 900 is stored and the page shows the capping notice.
        Assert.Equal(900, forStore.CallbackDelay);
        Assert.Equal(CreateOrderMode.AfterPayment, forStore.CreateOrderMode);
        Assert.Equal(0, shared.MerchantId);
        // The shared scope keeps its defaults, MerchantId 0 and delay 30.
        Assert.Equal(30, shared.CallbackDelay);
        Assert.Equal("Maksa turvallisesti", tip);

        // An unparsable AdditionalFee fails model validation, so none of this form is saved; store
        // 1 keeps merchant 375917 rather than 1.
        var refused = await store.Page(await store.Post(Configure, ("save", "save"), ("MerchantId", "1"), ("MerchantId_OverrideForStore", "true"), ("AdditionalFee", "abc")));
        Assert.Contains("<li>The value 'abc' is not valid for Additional fee.</li>", refused);
        Assert.Equal(375917, (await store.Use<PaytrailPaymentSettings, ISettingService>(s => s.LoadSettingAsync<PaytrailPaymentSettings>(1))).MerchantId);
    }

    [Fact]
    public async Task test_connection_saves_working_credentials_and_reports_methods_but_saves_nothing_when_refused()
    {
        await using var store = await Store.StartAsync();
        await store.Settings(s => (s.MerchantId, s.SecretKey) = (111, "OldSecret"));
        (string, string)[] Form(string secret) => [("testconnection", "testconnection"), ("MerchantId", Store.Account), ("SecretKey", secret)];
        // Without an argument this loads the shared settings of store 0.
        Task<PaytrailPaymentSettings> Saved(int storeId = 0) => store.Use<PaytrailPaymentSettings, ISettingService>(s => s.LoadSettingAsync<PaytrailPaymentSettings>(storeId));

        var refused = await store.Page(await store.Post(Configure, Form("WrongSecret")));
        Assert.Contains("notification-error\">Credential not valid.", refused);
        // A refused credential leaves the shared 111 and OldSecret untouched.
        Assert.Equal((111, "OldSecret"), ((await Saved()).MerchantId, (await Saved()).SecretKey));

        var testAccount = await store.Page(await store.Post(Configure, [.. Form("UnknownSecret"), ("TestMode", "true")]));
        Assert.Contains("Connection works with the Paytrail test account: 13 payment methods available. The saved credentials were not changed.", testAccount);
        Assert.Equal((111, "OldSecret"), ((await Saved()).MerchantId, (await Saved()).SecretKey));

        store.Cookies.Add(new Uri("http://localhost/"), new Cookie(StoreServices.StoreScopeCookie, "1")); // saved for the store in scope
        var accepted = await store.Page(await store.Post(Configure, Form(Store.Secret)));
        Assert.Contains("Connection works: 13 payment methods available.", accepted);
        var saved = await Saved(1);
        // Working credentials are saved, here for store 1 because of the scope cookie, while the
        // shared values stay as they were.
        Assert.Equal((375917, Store.Secret), (saved.MerchantId, saved.SecretKey));
        Assert.Equal((111, "OldSecret"), ((await Saved()).MerchantId, (await Saved()).SecretKey));
    }

    [Fact]
    public async Task log_file_downloads_the_plugins_debug_lines_and_clear_empties_it()
    {
        await using var store = await Store.StartAsync();
        // Debug output must be on for the plugin to write its request lines to the log file.
        await store.Settings(s => s.showDebugInfo = true);
        // Clearing first means the download can only contain lines written by the following
        // configure page load.
        await store.Get("/Admin/PaytrailPaymentSettings/ClearLogFile");
        await store.Get(Configure);

        var download = await store.Get("/Admin/PaytrailPaymentSettings/GetLogFile");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal("MelveVo.PaytrailPayment.log", download.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains("pt GET https://paytrail.test/merchants/payment-providers", await download.Content.ReadAsStringAsync());

        // Clear answers with a redirect, and the next download is an empty file.
        Assert.Equal(HttpStatusCode.Redirect, (await store.Get("/Admin/PaytrailPaymentSettings/ClearLogFile")).StatusCode);
        Assert.Empty(await (await store.Get("/Admin/PaytrailPaymentSettings/GetLogFile")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task licence_refusal_is_shown_on_configure_trial_and_warnings_but_checkout_is_not_blocked()
    {
        await using var store = await Store.StartAsync();

        Assert.Contains("id=\"licence-status\">Unregistered<", await store.Page(await store.Get(Configure)));
        var trial = await store.Get("/Admin/PaytrailPaymentSettings/ExtendTrial");
        Assert.Equal(HttpStatusCode.Redirect, trial.StatusCode);
        Assert.Contains("notification-error\">The licence server refused to extend the trial period.", await store.Page(trial));
        Assert.Contains("MelveVo.PaytrailPayment: The plugin is not registered", await store.Page(await store.Get("/Admin/SystemWarnings")));

        // An unregistered licence still lets checkout list the OP method, and no warning block is
        // shown there.
        var paymentInfo = PaymentInfo(await store.Page(await store.Get("/checkout")));
        Assert.Contains($"value=\"{Store.OpProvider}\"", paymentInfo);
        Assert.DoesNotContain("paytrail-warning", paymentInfo);

        // Saving a serial number makes the plugin ask the licence server, whose refusal turns the
        // status into BadSerialNumber.
        var saved = await store.Page(await store.Post(Configure, ("save", "save"), ("TestMode", "true"), ("SerialNumber", "SERIAL-1234")));
        Assert.Contains("id=\"licence-status\">BadSerialNumber<", saved);
        Assert.Contains("The licence server refused the serial number", saved);
    }

    /// <summary>The plugin's payment info block of the checkout page.</summary>
    public static string PaymentInfo(string page)
    {
        // Slices from the opening div of the plugin's block up to the confirm button, which must
        // come after it; the button itself is left out of the returned text.
        var start = page.IndexOf("<div id=\"paytrail-payment-info\">", StringComparison.Ordinal);
        Assert.True(start >= 0, "The checkout page has no Paytrail payment info.");
        return page[start..page.IndexOf("<button type=\"submit\" name=\"confirm\"", start, StringComparison.Ordinal)];
    }
}
