/*
 * Display data for one notice entry, where the category chooses the badge background color.
 */
namespace JalviBex
{
    public class NoticeItemViewModel
    {
        public string Category { get; set; } = "UPDATE";
        public string Date { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }

        public string CategoryBg
        {
            get
            {
                // Matching is case-sensitive, so "update" or any unknown category falls back to
                // the UPDATE color.
                return Category switch
                {
                    "UPDATE" => "#0891B2",
                    "EVENT" => "#8B5CF6",
                    "NOTICE" => "#EC4899",
                    _ => "#0891B2"
                };
            }
        }
    }
}
