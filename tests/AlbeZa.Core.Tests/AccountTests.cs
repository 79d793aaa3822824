using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class AccountTests
{
    static (Account Account, FakeHttp Http, MemoryAccountStorage Storage) Make(
        Func<string, string, (int, string)?> answer, Func<DateTimeOffset>? clock = null)
    {
        var http = new FakeHttp(answer);
        var storage = new MemoryAccountStorage();
        return (new Account(http.Client(), Fx.Device, storage, clock), http, storage);
    }

    [Fact]
    public void Start_without_a_session_is_signed_out_with_no_notice()
    {
        var (account, http, _) = Make((_, _) => null);
        account.Start(timers: false);
        Assert.Equal(new AccountState.SignedOut(), account.State);
        Assert.Null(((AccountState.SignedOut)account.State).Notice);
        Assert.Empty(http.Seen);
    }

    [Fact]
    public async Task Too_many_devices_blocks_with_the_count()
    {
        var (account, _, _) = Make((path, _) => path.StartsWith("auth/")
            ? (200, Fx.Session())
            : (200, """{"ok":false,"raison":"trop_de_macs","max_macs":3}"""));
        await account.Login("lea@ex.fr", "secret");
        Assert.Equal(new AccountState.Blocked(AccountBlock.TooManyDevices, 3), account.State);
    }
}
