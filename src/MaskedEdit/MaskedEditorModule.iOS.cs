/*
 * Registers a controller factory with the composition batch, so this module supplies
 * MaskedEditorFrameWithMaskedEditBinding instances.
 */
using SolmeTix;

namespace SolmeTix.MaskedEdit {
    public class MaskedEditorModule : Module {

        #region Channel

        public override void RegisterServices(ICompositionBatch batch) {
            // The lambda builds a new instance each time it is invoked.
            batch.RegisterController<MaskedEditorFrameWithMaskedEditBinding>(
                () => new MaskedEditorFrameWithMaskedEditBinding()
            );
        }

        #endregion Channel
    }


}
