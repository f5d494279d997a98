namespace ZalsaTix {
    public delegate void GetFeedCallback(System.Collections.Generic.List<RennFeed> feeds);
    /// <summary>
    /// Receives the friend list built by RennFriend.Parse, or null when the call failed.
    /// </summary>
    public delegate void GetFriendCallback(System.Collections.Generic.List<RennFriend> friends);
}
