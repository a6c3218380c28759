/*
 * Picks the page's CSS theme from a banner code: exact, case-sensitive "GC" gives theme-giftcard,
 * "GG" gives theme-getgo, and anything else, null included, gives theme-curbside; the choice is
 * stored and returned.
 */
using System;
using CydaVio.Applications.Payment.Web.Configuration;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class StyledViewModel
    {
        public string CSSTheme { get; set; }
        public string SetTheme(string banner)
        {
            if (banner == "GC")
            {
                CSSTheme = "theme-giftcard";
            }
            else if (banner == "GG")
            {
                CSSTheme = "theme-getgo";
            }
            else
            {
                CSSTheme = "theme-curbside";
            }

            return CSSTheme;
        }
    }
}
