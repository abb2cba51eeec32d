/*
 * Immutable pattern entry: the id, which selects how Control plays it, a title used for lookup,
 * and a repeat count.
 */
namespace LuxaforCLI.resources
{
    public class Pattern
    {
        public int Id { get; }
        public string Title { get; }
        public int PlayTimes { get; }

        public Pattern(int id, string title, int playTimes)
        {
            this.Id = id;
            this.Title = title;
            PlayTimes = playTimes;
        }
    }
}
