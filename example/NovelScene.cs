// NovelScene: the novel's text and picture (blank placeholder art) and its Next button.

namespace Example
{
    public static partial class Scenes
    {
        static void BuildNovel()
        {
            var canvas = Kit.Obj("Canvas").transform;
            var novel = Kit.Add<NovelSceneController>("Novel", canvas);
            novel.novelIdText = Kit.Text("NovelTitle", canvas);
            novel.pictureImage = Kit.Image("NovelPicture", canvas);
            novel.placeholderPicture = Kit.Sprite("placeholderPicture");
            Kit.Button("Next", canvas, "つぎへ", novel.Next);
        }
    }
}
