// Stand-in for the spaCy NER web service (which cannot be had here): POST {text, model} answers with the entities of the
// text as [{start, end, text, type}], type PERSON or ORG. The recognition is done by the npm package compromise (English
// only: the model is not read). Listens on 127.0.0.1, port SPACY_PORT (8501).
const http = require('http');
const nlp = require('compromise');

// One entity per run of terms of a match; a comma or semicolon after a term ends the run (compromise joins lists).
function entities(text, match, type) {
  const found = [];
  for (const entity of match.json({ offset: true })) {
    let start = null;
    entity.terms.forEach((term, i) => {
      if (start === null) start = term.offset.start;
      if (i === entity.terms.length - 1 || /[,;]/.test(term.post)) {
        const end = term.offset.start + term.offset.length;
        found.push({ start, end, text: text.slice(start, end), type });
        start = null;
      }
    });
  }
  return found;
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => body += chunk);
  req.on('end', () => {
    let text;
    try { text = JSON.parse(body).text; } catch { }
    if (req.method !== 'POST' || typeof text !== 'string') {
      res.writeHead(400, { 'Content-Type': 'application/json' });
      return res.end(JSON.stringify({ error: 'POST a JSON body {"text": "...", "model": "..."}' }));
    }
    const doc = nlp(text);
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify([...entities(text, doc.people(), 'PERSON'), ...entities(text, doc.organizations(), 'ORG')]));
  });
}).listen(Number(process.env.SPACY_PORT || 8501), '127.0.0.1', function () {
  console.log(`spaCy stand-in listening on http://127.0.0.1:${this.address().port}/ent`);
});
