namespace SC.Server.Business
{
    /// <summary>
    /// Heartbeat intervals; time in seconds.
    /// </summary>
    public enum HeartbeatIntervals
    {
        /// <summary>
        /// Zero to fifty; Time in Seconds.
        /// </summary>
        ZeroToFiftyIntervalSeconds = 5,

        /// <summary>
        /// Fifty One to One Hundred; Time in Seconds.
        /// </summary>
        FiftyOneToOneHundredIntervalSeconds = 60,

        /// <summary>
        /// One hundred One to Five Hundred; Time in Seconds.
        /// </summary>
        OneHundredOneToFiveHundredIntervalSeconds = 300,

        /// <summary>
        /// Five Hundred One to Two thousand five hundred; Time in Seconds.
        /// </summary>
        FiveHundredOneToTwentyFiveHundredIntervalSeconds = 600,

        /// <summary>
        /// Two thousand five hundred one to Five Thousand; Time in Seconds.
        /// </summary>
        TwentyFiveHundredOneToFiveThousandIntervalSeconds = 1200,

        /// <summary>
        /// Five thousand one to seven thousand five hundred Interval; Time in Seconds.
        /// </summary>
        FiveThousandOneToSeventyFiveHundredIntervalSeconds = 1800,

        /// <summary>
        /// Seven thousand five hundred one to ten thousand Interval; Time in Seconds.
        /// </summary>
        SeventyFiveHundredOneToTenThousandIntervalSeconds = 3600,

        /// <summary>
        /// Ten thousand one to Fifteen thousand Interval; Time in Seconds.
        /// </summary>
        TenThousandOneToFifteenThousandIntervalSeconds = 7200,

        /// <summary>
        /// Fifteen thousand one to twenty thousand Interval; Time in Seconds.
        /// </summary>
        FifteenThousandOneToTwentyThousandIntervalSeconds = 14400,

        /// <summary>
        /// Twenty thousand one to twenty five thousand Interval; Time in Seconds.
        /// </summary>
        TwentyThousandOneToTwentyFiveThousandIntervalSeconds = 21600,

        /// <summary>
        /// Twenty five thousand one to thirty thousand Interval; Time in Seconds.
        /// </summary>
        TwentyFiveThousandOneToThirtyThousandIntervalSeconds = 28800,

        /// <summary>
        /// Thirty thousand one to Forty thousand Interval; Time in Seconds.
        /// </summary>
        ThirtyThousandOneToFortyThousandIntervalSeconds = 43200,

        /// <summary>
        /// Forty thousand one to Fifty thousand; Time in Seconds.
        /// </summary>
        FortyThousandOneToFiftyThousandIntervalSeconds = 64800,

        /// <summary>
        /// Fifty thousand one to sixty thousand Interval; Time in Seconds.
        /// </summary>
        FiftyThousandOneToSixtyThousandIntervalSeconds = 86400,

        /// <summary>
        /// Sixty thousand one to seventy-five thousand; Time in Seconds.
        /// </summary>
        SixtyThousandOneToSeventyFiveThousandIntervalSeconds = 108000,

        /// <summary>
        /// Seventy five thousand one to Ninety thousand; Time in Seconds.
        /// </summary>
        SeventyFiveThousandOneToNinetyThousandIntervalSeconds = 129600,

        /// <summary>
        /// Ninety thousand one to one hundred twenty five thousand; Time in Seconds.
        /// </summary>
        NinetyThousandOneToOneHundredTwentyFiveThousandIntervalSeconds = 172800,

        /// <summary>
        /// One hundred twenty five thousand one to one hundred fifty thousand; Time in Seconds.
        /// </summary>
        OneHundredTwentyFiveThousandOneToOneHundredFiftyThousandIntervalSeconds = 216000,

        /// <summary>
        /// One hundred fifty thousand one to one hundred seventy five thousand; Time in Seconds.
        /// </summary>
        OneHundredFiftyThousandOneToOneHundredSeventyFiveThousandIntervalSeconds = 259200,

        /// <summary>
        /// One hundred seventy five thousand one to two hundred thousand; Time in Seconds.
        /// </summary>
        OneHundredSeventyFiveThousandOneToTwoHundredThousandIntervalSeconds = 316800,

        /// <summary>
        /// Two hundred thousand one and above; Time in Seconds.
        /// </summary>
        TwoHundredThousandOneToInfinityIntervalSeconds = 360000
    }
}
