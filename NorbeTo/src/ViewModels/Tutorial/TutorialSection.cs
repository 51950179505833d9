/*
 * Learning content sections: tutorials, ebooks, and mini courses.
 */
namespace NorbeTo.ViewModels.Tutorial;

public enum TutorialSection
{
    Tutorials,
    Ebooks,
    MiniCourses
}
