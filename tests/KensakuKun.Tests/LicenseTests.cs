/*
 * Checks the trial clock and the limits that follow from it, and that malformed licence keys count
 * as no licence.
 */
using System;
using Xunit;

namespace KensakuKun.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void TrialRunsThirtyDaysAndThenLimitsTheProgram()
        {
            var active = new SystemConfig { FirstRunDate = DateTime.Now.AddDays(-5) };
            Assert.Equal(LicenseStatus.TrialActive, LicenseHelper.GetStatus(active));
            // Started five days ago, so 30 - 5 = 25 days remain.
            Assert.Equal(25, LicenseHelper.GetRemainingTrialDays(active));
            Assert.True(LicenseHelper.CanOpenExcel(active));
            Assert.True(LicenseHelper.AllowHyperlinks(active));
            Assert.Equal("template-a.xlsx", LicenseHelper.GetExcelTemplateName(active));

            // 31 days is past the trial, which turns off Excel opening and hyperlinks and picks
            // the expired export template.
            var expired = new SystemConfig { FirstRunDate = DateTime.Now.AddDays(-31), ShowVersionOnStartup = false };
            Assert.Equal(LicenseStatus.TrialExpired, LicenseHelper.GetStatus(expired));
            Assert.False(LicenseHelper.CanOpenExcel(expired));
            Assert.False(LicenseHelper.AllowHyperlinks(expired));
            Assert.Equal("template-expired.xlsx", LicenseHelper.GetExcelTemplateName(expired));
            // the start-up dialog is shown once the trial is over, whatever the setting
            Assert.True(LicenseHelper.ShouldShowStartupDialog(expired));
        }

        [Fact]
        public void MalformedKeysAreRefused()
        {
            Assert.False(LicenseManager.ValidateKey(""));
            // Both the three-group and the four-group strings are refused.
            Assert.False(LicenseManager.ValidateKey("ABCDE-FGHIJ-KLMNO"));
            Assert.False(LicenseManager.ValidateKey("ABCDE-FGHIJ-KLMNO-PQRST"));
            // A key that fails validation leaves IsLicensed false, so the status still follows
            // FirstRunDate.
            var withBadKey = new SystemConfig { LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST", FirstRunDate = DateTime.Now.AddDays(-31) };
            Assert.False(withBadKey.IsLicensed);
            Assert.Equal(LicenseStatus.TrialExpired, LicenseHelper.GetStatus(withBadKey));
        }
    }
}
