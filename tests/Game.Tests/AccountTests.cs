/*
 * End-to-end checks of sign-in, registration with a mailed code, password reset, the saved
 * session, losing the session to a sign-in elsewhere, and the content update that runs before the
 * menu. Each test drives a fresh TestGame with text commands such as "click name" and "type name
 * text", and disposes it through using. Errors found before any request are read from Show right
 * after the click, while server answers are awaited with WaitFor or WaitForMenu. Codes are never
 * guessed: the value Code returns for an account is typed back, and comparing it before and after
 * a resend checks that a new one was issued.
 */
using Xunit;

namespace Game.Tests
{
    public class AccountTests
    {
        [Fact]
        public void J3_SignIn_OpensTheSeriesMenu_AndShowsTheGamesErrors()
        {
            using var game = new TestGame();
            game.WaitFor("authLoginButton");
            game.Run("click authLoginButton");
            Assert.Contains("authStatusLabel: Ad/e-posta ve şifre yaz", game.Show());
            game.Run("type authLoginUser oyuncu");
            game.Run("type authLoginPass yanlis-sifre");
            game.Run("click authLoginButton");
            game.WaitFor("authStatusLabel: Kullanıcı adı veya şifre hatalı");
            game.Run("type authLoginUser oyuncu@example.com");
            game.Run("type authLoginPass oyuncu123");
            game.Run("click authLoginButton");
            string menu = game.WaitForMenu();
            Assert.Contains("row 1: Şeker Yağmuru", menu);
            Assert.Contains("authLoggedLabel: oyuncu", menu);
        }
    
        [Fact]
        public void J4_Register_ThenVerifyWithTheMailedCode()
        {
            using var game = new TestGame();
            game.WaitFor("authGotoRegisterButton");
            game.Run("click authGotoRegisterButton");
            // Each submit corrects one field, so every rule is checked alone: "ab" has 2
            // characters against the 3-24 range, "ali.example.com" has no @, and "kisa" has 4
            // characters against the minimum of 8.
            game.Run("type authRegUser ab");
            game.Run("type authRegEmail ali@example.com");
            game.Run("type authRegPass uzun-sifre");
            game.Run("click authRegisterButton");
            Assert.Contains("authStatusLabel: Kullanıcı adı 3-24, a-z 0-9 _", game.Show());
            game.Run("type authRegUser ali_veli");
            game.Run("type authRegEmail ali.example.com");
            game.Run("click authRegisterButton");
            Assert.Contains("authStatusLabel: E-posta yaz", game.Show());
            game.Run("type authRegEmail ali@example.com");
            game.Run("type authRegPass kisa");
            game.Run("click authRegisterButton");
            Assert.Contains("authStatusLabel: Şifre en az 8 karakter", game.Show());
            game.Run("type authRegPass uzun-sifre");
            game.Run("click authRegisterButton");
            game.WaitFor("authVerifyHint: Kod ali@example.com adresine gitti.");
            string first = game.Code("ali_veli");
            // "123" has 3 digits, so the 6-digit rule rejects it without asking the server.
            game.Run("type authCode 123");
            game.Run("click authVerifyButton");
            Assert.Contains("authStatusLabel: Kod 6 hane", game.Show());
            game.Run("click authResendButton");
            game.WaitFor("authStatusLabel: Yeni kod gönderildi");
            Assert.NotEqual(first, game.Code("ali_veli"));
            game.Run("type authCode " + game.Code("ali_veli"));
            game.Run("click authVerifyButton");
            Assert.Contains("authLoggedLabel: ali_veli", game.WaitForMenu());
        }

        [Fact]
        public void J5_ForgotPassword_ResetWithTheCode_SignsIn()
        {
            using var game = new TestGame();
            game.WaitFor("authGotoForgotButton");
            // The name typed on the sign-in form is expected to carry over into the reset form's
            // user field.
            game.Run("type authLoginUser oyuncu");
            game.Run("click authGotoForgotButton");
            Assert.Contains("authForgotUser = \"oyuncu\"", game.Show());
            game.Run("click authForgotButton");
            game.WaitFor("authResetHint: Kod e-postana gitti.");
            string first = game.Code("oyuncu");
            game.Run("click authResetResendButton");
            game.WaitFor("authStatusLabel: Yeni kod gönderildi");
            Assert.NotEqual(first, game.Code("oyuncu"));
            game.Run("type authResetCode " + game.Code("oyuncu"));
            game.Run("type authResetPass yeni-sifre-9");
            game.Run("click authResetButton");
            game.WaitForMenu();
            // The last step signs in with the new password, so it relies on the reset having
            // changed it.
            game.SwitchUser("oyuncu", "yeni-sifre-9");
        }

        [Fact]
        public void J6_SavedSession_SkipsSignIn_UntilLogout()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            // After the restart the menu opens with no authPanel, so the stored session was used
            // instead of the sign-in form.
            game.Restart();
            string menu = game.WaitForMenu();
            Assert.DoesNotContain("authPanel", menu);
            game.Run("click userBoxButton");
            Assert.Contains("profileNameLabel: oyuncu", game.Show());
            game.Run("click authLogoutButton");
            game.WaitFor("authLoginButton");
            game.Restart();
            // A fixed wait gives any stored session time to act before the test checks that the
            // sign-in group is still shown after logout.
            game.Wait(2);
            Assert.Contains("authLoginGroup", game.Show());
        }

        [Fact]
        public void J7_SignInElsewhere_HeartbeatSendsThisGameBackToSignIn()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            // A new token for the same account is taken outside this game. The 45-second limit
            // passed here leaves room for the game's periodic check to notice it.
            Assert.NotEmpty(game.Token("oyuncu", "oyuncu123"));
            string screen = game.WaitFor("authStatusLabel: Bu hesap başka bir yerde açıldı", 45f);
            Assert.Contains("authLoginGroup", screen);
        }

        [Fact]
        public void J8_ContentUpdate_RunsAfterSignIn_ThenTheMenuOpens()
        {
            using var game = new TestGame();
            // Login is used here rather than SignIn, so the update label can be seen before the
            // menu; the screen dump is the assertion's message when it fails.
            game.Login("oyuncu", "oyuncu123");
            Assert.True(game.Until(() => game.Show().Contains("updateLabel: İçerik")), game.Show());
            game.WaitForMenu();
        }
    }
}
