# Stand-in for YouTube: a yt-dlp extractor plugin that serves https://www.youtube.com/watch?v=<id>
# from the library folder named by POCKET_LIBRARY. <library>/<id>/ holds one media file per format
# and an optional info.json whose fields (title, live_status, or "error" to raise) go into the result.
import json, os, subprocess
from yt_dlp.extractor.common import InfoExtractor
from yt_dlp.utils import ExtractorError


class PocketYoutubeIE(InfoExtractor):
    IE_NAME = 'pocket:youtube'
    _VALID_URL = r'https://www\.youtube\.com/watch\?v=(?P<id>[A-Za-z0-9_-]{11})$'

    def _real_extract(self, url):
        video_id = self._match_id(url)
        folder = os.path.abspath(os.path.join(os.environ['POCKET_LIBRARY'], video_id))
        if not os.path.isdir(folder):
            raise ExtractorError('Video unavailable', expected=True)
        info = {'id': video_id, 'title': video_id, 'live_status': 'not_live'}
        if os.path.exists(os.path.join(folder, 'info.json')):
            with open(os.path.join(folder, 'info.json'), encoding='utf-8') as f:
                info.update(json.load(f))
        if 'error' in info:
            raise ExtractorError(info['error'], expected=True)
        info['formats'] = [self._format(os.path.join(folder, name)) for name in sorted(os.listdir(folder)) if name != 'info.json']
        return info

    def _format(self, path):
        probe = subprocess.run(['ffprobe', '-v', 'error', '-show_streams', '-of', 'json', path], capture_output=True, check=True)
        streams = {s['codec_type']: s for s in json.loads(probe.stdout)['streams']}
        video, audio = streams.get('video', {}), streams.get('audio', {})
        name, ext = os.path.splitext(os.path.basename(path))
        return {'format_id': name, 'url': 'file://' + path, 'ext': ext[1:], 'width': video.get('width'), 'height': video.get('height'),
                'vcodec': video.get('codec_name', 'none'), 'acodec': audio.get('codec_name', 'none'), 'filesize': os.path.getsize(path)}
