/*
 * Category enums for applications and websites; sites can also await review.
 */
namespace EarnTime.Windows.App.Models;
public enum AppCategory { Productive, Entertainment, Neutral, Ignore }
public enum SiteCategory { Productive, Entertainment, Neutral, PendingReview, Ignore }
