/*
 * Holds four link strings and one message as compile-time constants that the rest of the app can
 * share.
 */
namespace App
{
    internal static class SupportLinks
    {
        public const string BuyMeACoffeeUrl = "https://buymeacoffee.com/example-author";
        public const string PayPalUrl = "https://www.paypal.com/paypalme/ExampleAuthor";
        public const string WebsiteUrl = "https://website.example";
        public const string DiscordUrl = "https://discord.gg/example-invite";

        /// <summary>
        /// Message text kept beside the links it refers to.
        /// </summary>
        public const string NotConfiguredMessage = "The support links aren't set up in this build yet.";
    }
}
