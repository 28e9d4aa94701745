namespace EvnoTec.NLAT.Utils
{
    /// <summary>
    /// A row of readDeniedSummary: one denied checkout.
    /// </summary>
    public class Row<T1, T2, T3>
    {
        public Row(T1 timestamp, T2 user, T3 reason)
        {
            this.timestamp = timestamp;
            this.user = user;
            this.reason = reason;
        }
        public T1 timestamp { get; set; }
        public T2 user { get; set; }
        public T3 reason { get; set; }
    }

    /// <summary>
    /// A row of readDeniedCount: denials and distinct denied users in one bucket.
    /// </summary>
    public class Row<T1, T2, T3, T4>
    {
        public Row(T1 start, T2 end, T3 numDenied, T4 numDistDenied)
        {
            this.start = start;
            this.end = end;
            this.numDenied = numDenied;
            this.numDistDenied = numDistDenied;
        }
        public T1 start { get; set; }
        public T2 end { get; set; }
        public T3 numDenied { get; set; }
        public T4 numDistDenied { get; set; }
    }

    /// <summary>
    /// A row of readMaxAndAverage: peak and average use, distinct users and average issued in one
    /// bucket.
    /// </summary>
    public class Row<T1, T2, T3, T4, T5, T6>
    {
        public Row(T1 start, T2 end, T3 max, T4 average, T5 users, T6 issued)
        {
            this.start = start;
            this.end = end;
            this.max = max;
            this.average = average;
            this.users = users;
            this.issued = issued;
        }
        public T1 start { get; set; }
        public T2 end { get; set; }
        public T3 max { get; set; }
        public T4 average { get; set; }
        public T5 users { get; set; }
        public T6 issued { get; set; }
    }

    /// <summary>
    /// A row of readUsageSummary: one sample of one checkout. The property names are the ones that
    /// readUsageSummary appends to its propLst.
    /// </summary>
    public class Row<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>
    {
        public Row(T1 applyid, T2 feature, T3 version, T4 start, T5 end, T6 borrowend, T7 ipv4, T8 ipv6, T9 timestamp, T10 username)
        {
            this.applyid = applyid;
            this.feature = feature;
            this.version = version;
            this.start = start;
            this.end = end;
            this.borrowend = borrowend;
            this.ipv4 = ipv4;
            this.ipv6 = ipv6;
            this.timestamp = timestamp;
            this.username = username;
        }
        public T1 applyid { get; set; }
        public T2 feature { get; set; }
        public T3 version { get; set; }
        public T4 start { get; set; }
        public T5 end { get; set; }
        public T6 borrowend { get; set; }
        public T7 ipv4 { get; set; }
        public T8 ipv6 { get; set; }
        public T9 timestamp { get; set; }
        public T10 username { get; set; }
    }
}
