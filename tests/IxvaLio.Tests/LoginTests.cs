/*
 * Checks LoginForm's input validation and the saved session. The form's private text boxes are
 * filled directly and DoLoginAsync is invoked by reflection, so each assertion follows a finished
 * attempt. App.Logout runs first so the form does not skip the login on its own.
 */
using IxvaLio.UI;

namespace IxvaLio.Tests;

public class LoginTests
{
    [Fact]
    public void J2_sign_in_checks_the_input_then_signs_in_and_the_next_start_skips_the_login() => Ui.Run(async () =>
    {
        App.Logout();
        using var form = await Ui.Shown(new LoginForm());
        var phone = Ui.Field<TextBox>(form, "_phone");
        var password = Ui.Field<TextBox>(form, "_password");
        var error = Ui.Field<Label>(form, "_error");
        // A ten-digit phone fails the length check before the password is looked at.
        phone.Text = "1380000000"; password.Text = Ui.Pwd;
        await Ui.CallAsync(form, "DoLoginAsync");
        Assert.Equal("请输入 11 位手机号", error.Text);
        phone.Text = Ui.Me; password.Text = "abc1234";
        await Ui.CallAsync(form, "DoLoginAsync");
        Assert.Equal("密码至少 8 位", error.Text);
        Assert.False(App.IsLoggedIn);

        password.Text = Ui.Pwd;
        await Ui.CallAsync(form, "DoLoginAsync");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.True(App.IsLoggedIn);
        // The session file lives under ApplicationData\IxvaLio and must contain the token just
        // issued.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxvaLio", "session.json");
        Assert.Contains(App.Current.Token!, File.ReadAllText(file));

        // A second form, shown while the saved session still holds a token, must close itself with
        // OK.
        using var next = await Ui.Shown(new LoginForm());
        await Ui.Until(() => next.DialogResult == DialogResult.OK, "跳过登录");
    });
}
